/*
 * Loads store boxes with their Suggests collection for code lookups, and lists the existing codes
 * that share a prefix.
 */
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.StoreBoxes;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.MasterData;

public class EfCoreStoreBoxRepository : EfCoreRepository<SparePartManagementDbContext, StoreBox, Guid>, IStoreBoxRepository
{
    public EfCoreStoreBoxRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public override async Task<IQueryable<StoreBox>> WithDetailsAsync()
    {
        // Eager-loads Suggests, so FindByCodeAsync returns each box with that collection filled.
        return (await GetQueryableAsync()).Include(x => x.Suggests);
    }

    public virtual async Task<StoreBox?> FindByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        return await (await WithDetailsAsync()).FirstOrDefaultAsync(x => x.Code == code, cancellationToken);
    }

    public virtual async Task<List<string>> GetCodesStartWithAsync(string prefix, CancellationToken cancellationToken = default)
    {
        // Only the Code column is read. With prefix "A-" the result holds codes such as "A-01" and
        // "A-02", in no set order since none is applied.
        return await (await GetQueryableAsync()).Where(x => x.Code.StartsWith(prefix)).Select(x => x.Code).ToListAsync(cancellationToken);
    }
}
