/*
 * Adds a lookup by product on top of ABP's generic EF Core repository. FindByProductIdAsync
 * returns the first stock row for a product, or null when there is none.
 */
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.ProductStocks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.Products;

public class EfCoreProductStockRepository : EfCoreRepository<SparePartManagementDbContext, ProductStock, Guid>, IProductStockRepository
{
    public EfCoreProductStockRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public virtual async Task<ProductStock?> FindByProductIdAsync(Guid productId, CancellationToken cancellationToken = default)
    {
        // There is no ordering, so if several rows share a product, which one comes back is
        // unspecified.
        return await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.ProductId == productId, cancellationToken);
    }
}
