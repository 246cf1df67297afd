/*
 * Finds product code records, each holding a collection of code items, either by product or by one
 * item's code. It also pages the items of a product, newest first.
 */
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.ProductCoding;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.Products;

public class EfCoreProductCodeRepository : EfCoreRepository<SparePartManagementDbContext, ProductCode, Guid>, IProductCodeRepository
{
    public EfCoreProductCodeRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public virtual async Task<ProductCode?> FindByProductIdAsync(Guid productId, CancellationToken cancellationToken = default)
    {
        // No order is applied, so when a product has several records, which one is returned is not
        // fixed.
        return await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.ProductId == productId, cancellationToken);
    }

    public virtual async Task<ProductCode?> FindByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        // A record matches when any of its items has exactly this code.
        return await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.Items.Any(i => i.Code == code), cancellationToken);
    }

    public virtual async Task<List<ProductCodeItem>> GetItemsAsync(Guid productId, int skipCount, int maxResultCount, CancellationToken cancellationToken = default)
    {
        // SelectMany flattens the items of every record of the product into one sequence. Ordering
        // by Code after CreationTime gives items created at the same moment a fixed order, so
        // pages neither overlap nor skip.
        return await (await GetQueryableAsync())
            .Where(x => x.ProductId == productId)
            .SelectMany(x => x.Items)
            .OrderByDescending(x => x.CreationTime).ThenBy(x => x.Code)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync(cancellationToken);
    }
}
