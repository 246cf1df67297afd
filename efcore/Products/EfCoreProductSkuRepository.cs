/*
 * Reads product SKU rows. GetCountAsync and GetListAsync pass the same optional criteria through
 * ApplyFilter, so a count matches the rows a list pages over. The list can first load Product,
 * Room and RoomArea through WithDetailsAsync, then sorts and pages. GetChildrenAsync always loads
 * those navigations and needs exact room, shelf and date values.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.ProductSkus;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.Products;

public class EfCoreProductSkuRepository : EfCoreRepository<SparePartManagementDbContext, ProductSku, Guid>, IProductSkuRepository
{
    public EfCoreProductSkuRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Eager-loads Product, Room and RoomArea so the returned SKUs carry those references;
    /// GetChildrenAsync and GetListAsync with includeDetails start from this query.
    /// </summary>
    public override async Task<IQueryable<ProductSku>> WithDetailsAsync()
    {
        return (await GetQueryableAsync()).Include(x => x.Product).Include(x => x.Room).Include(x => x.RoomArea);
    }

    public virtual async Task<long> GetCountAsync(Guid? productId, DateTime? productionDateMin, DateTime? productionDateMax, Guid? roomId, Guid? shelfId,
        decimal? numMin, decimal? numMax, bool? ignoreEmpty, CancellationToken cancellationToken = default)
    {
        return await ApplyFilter(await GetQueryableAsync(), productId, productionDateMin, productionDateMax, roomId, shelfId, numMin, numMax, ignoreEmpty)
            .LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<ProductSku>> GetListAsync(Guid? productId, DateTime? productionDateMin, DateTime? productionDateMax, Guid? roomId, Guid? shelfId,
        decimal? numMin, decimal? numMax, bool? ignoreEmpty, string? sorting, int maxResultCount, int skipCount, bool includeDetails,
        CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(includeDetails ? await WithDetailsAsync() : await GetQueryableAsync(),
            productId, productionDateMin, productionDateMax, roomId, shelfId, numMin, numMax, ignoreEmpty);
        // With no sorting text, the newest SKUs come first. Otherwise System.Linq.Dynamic.Core
        // parses the text, for example "Num desc", so it must name ProductSku members.
        query = string.IsNullOrWhiteSpace(sorting)
            ? query.OrderByDescending(x => x.CreationTime)
            : query.OrderBy(sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    public virtual async Task<List<ProductSku>> GetChildrenAsync(List<Guid> productIds, Guid roomId, Guid? shelfId, DateTime? productionDate,
        CancellationToken cancellationToken = default)
    {
        // Unlike ApplyFilter, every criterion here is required: a null shelfId or productionDate
        // is compared against the column instead of dropping the condition, and an empty
        // productIds list yields no rows.
        return await (await WithDetailsAsync())
            .Where(x => productIds.Contains(x.ProductId) && x.RoomId == roomId && x.ShelfId == shelfId && x.ProductionDate == productionDate)
            .ToListAsync(cancellationToken);
    }

    protected virtual IQueryable<ProductSku> ApplyFilter(IQueryable<ProductSku> query, Guid? productId, DateTime? productionDateMin, DateTime? productionDateMax,
        Guid? roomId, Guid? shelfId, decimal? numMin, decimal? numMax, bool? ignoreEmpty)
    {
        // Each WhereIf adds its condition only when the argument is given, so all-null arguments
        // return every SKU. Both ends of each range are inclusive. ignoreEmpty must be exactly
        // true to drop rows whose Num is 0; null and false both keep them, and negative Num values
        // still pass.
        return query
            .WhereIf(productId.HasValue, x => x.ProductId == productId)
            .WhereIf(productionDateMin.HasValue, x => x.ProductionDate >= productionDateMin)
            .WhereIf(productionDateMax.HasValue, x => x.ProductionDate <= productionDateMax)
            .WhereIf(roomId.HasValue, x => x.RoomId == roomId)
            .WhereIf(shelfId.HasValue, x => x.ShelfId == shelfId)
            .WhereIf(numMin.HasValue, x => x.Num >= numMin)
            .WhereIf(numMax.HasValue, x => x.Num <= numMax)
            .WhereIf(ignoreEmpty == true, x => x.Num != 0);
    }
}
