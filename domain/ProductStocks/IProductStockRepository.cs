/*
 * Finds a product's ProductStock total row, or null when none exists yet.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.ProductStocks;

public interface IProductStockRepository : IRepository<ProductStock, Guid>
{
    Task<ProductStock?> FindByProductIdAsync(Guid productId, CancellationToken cancellationToken = default);
}
