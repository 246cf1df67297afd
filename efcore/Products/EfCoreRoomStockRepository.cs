/*
 * Computes room stock on the fly from ProductSku rows instead of reading a table of its own, so it
 * is a plain transient service rather than an EF Core repository. GetListAsync filters the SKUs,
 * groups them per room, shelf and product, and returns one RoomStock per group with the summed
 * quantity.
 */
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.RoomStocks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.Products;

/// <summary>
/// Room stock is the sum of the SKUs by room, location and product.
/// </summary>
public class EfCoreRoomStockRepository : IRoomStockRepository, ITransientDependency
{
    private readonly IDbContextProvider<SparePartManagementDbContext> _dbContextProvider;

    public EfCoreRoomStockRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
    {
        _dbContextProvider = dbContextProvider;
    }

    public virtual async Task<List<RoomStock>> GetListAsync(Guid? roomId, Guid? roomAreaId, Guid? productId, CancellationToken cancellationToken = default)
    {
        var dbContext = await _dbContextProvider.GetDbContextAsync();
        // roomAreaId is matched against ShelfId and is returned as RoomAreaId. For example, SKUs
        // with Num 3 and 5 in the same room, shelf and product become one RoomStock with Quantity
        // 8. Within one room and shelf, the order of products is not fixed.
        return await dbContext.Set<ProductSku>()
            .WhereIf(roomId.HasValue, x => x.RoomId == roomId)
            .WhereIf(roomAreaId.HasValue, x => x.ShelfId == roomAreaId)
            .WhereIf(productId.HasValue, x => x.ProductId == productId)
            .GroupBy(x => new { x.RoomId, x.ShelfId, x.ProductId })
            .Select(g => new RoomStock { RoomId = g.Key.RoomId, RoomAreaId = g.Key.ShelfId, ProductId = g.Key.ProductId, Quantity = g.Sum(x => x.Num) })
            .OrderBy(x => x.RoomId).ThenBy(x => x.RoomAreaId)
            .ToListAsync(cancellationToken);
    }
}
