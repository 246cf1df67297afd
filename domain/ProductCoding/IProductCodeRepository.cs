/*
 * Access to product label sets: finding the set of a product, finding the set that holds a given
 * label, and paging through a product's label items.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.ProductCoding;

public interface IProductCodeRepository : IRepository<ProductCode, Guid>
{
    Task<ProductCode?> FindByProductIdAsync(Guid productId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The product code that holds the label <paramref name="code"/>.
    /// </summary>
    Task<ProductCode?> FindByCodeAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Pages one product's label items by skipCount and maxResultCount.
    /// </summary>
    Task<List<ProductCodeItem>> GetItemsAsync(Guid productId, int skipCount, int maxResultCount, CancellationToken cancellationToken = default);
}
