/*
 * Reads product factories for list pages and single lookups. GetListAsync and GetCountAsync pass
 * the same filter arguments through ApplyFilter, so a page and its total describe the same rows.
 * The list then sorts by a dynamic sort string, falling back to the factory name, and pages. The
 * finders return one factory by id without change tracking, or one by exact name.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.ProductFactories;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.MasterData;

public class EfCoreProductFactoryRepository : EfCoreRepository<SparePartManagementDbContext, ProductFactory, Guid>, IProductFactoryRepository
{
    public EfCoreProductFactoryRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public virtual async Task<List<ProductFactory>> GetListAsync(string? filterText, string? factoryName = null, string? factoryCode = null,
        string? address = null, string? contacts = null, string? tel = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, factoryName, factoryCode, address, contacts, tel);
        // The sort string is parsed by System.Linq.Dynamic.Core against ProductFactory, e.g.
        // "FactoryCode desc", and a name that is not a member makes the parse throw. A blank
        // string sorts by FactoryName.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(ProductFactory.FactoryName) : sorting);
        // PageBy skips skipCount rows and takes maxResultCount after sorting, so the defaults of 0
        // and int.MaxValue return every match.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Takes the same filters as GetListAsync, without sorting or paging. A filter added to one
    /// must be added to the other, or counts and pages drift apart.
    /// </summary>
    public virtual async Task<long> GetCountAsync(string? filterText, string? factoryName = null, string? factoryCode = null,
        string? address = null, string? contacts = null, string? tel = null, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, factoryName, factoryCode, address, contacts, tel);
        return await query.LongCountAsync(cancellationToken);
    }

    public virtual async Task<ProductFactory?> FindNoTrackingAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // AsNoTracking leaves the result detached, so changes made to it are not saved by the unit
        // of work.
        return await (await GetQueryableAsync()).AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public virtual async Task<ProductFactory?> FindByNameAsync(string factoryName, CancellationToken cancellationToken = default)
    {
        // This is an exact, whole-name match, unlike the Contains filters below, and the result is
        // tracked.
        return await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.FactoryName == factoryName, cancellationToken);
    }

    /// <summary>
    /// Each WhereIf adds its predicate only when its argument is not null, empty or whitespace, and
    /// the added predicates combine with AND. Example: filterText "abc" with tel "010" keeps
    /// factories that have "abc" in any of the five columns and "010" in Tel.
    /// </summary>
    protected virtual IQueryable<ProductFactory> ApplyFilter(IQueryable<ProductFactory> query, string? filterText, string? factoryName,
        string? factoryCode, string? address, string? contacts, string? tel)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.FactoryName.Contains(filterText!)
                || e.FactoryCode!.Contains(filterText!) || e.Address!.Contains(filterText!)
                || e.Contacts!.Contains(filterText!) || e.Tel!.Contains(filterText!))
            .WhereIf(!string.IsNullOrWhiteSpace(factoryName), e => e.FactoryName.Contains(factoryName!))
            .WhereIf(!string.IsNullOrWhiteSpace(factoryCode), e => e.FactoryCode!.Contains(factoryCode!))
            .WhereIf(!string.IsNullOrWhiteSpace(address), e => e.Address!.Contains(address!))
            .WhereIf(!string.IsNullOrWhiteSpace(contacts), e => e.Contacts!.Contains(contacts!))
            .WhereIf(!string.IsNullOrWhiteSpace(tel), e => e.Tel!.Contains(tel!));
    }
}
