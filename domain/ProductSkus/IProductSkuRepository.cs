/*
 * Queries over SKUs, the stock rows kept per room, shelf and production date: filtered counts and
 * pages, and the matching SKUs of child products.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.ProductSkus;

public interface IProductSkuRepository : IRepository<ProductSku, Guid>
{
    /// <summary>
    /// Same filters as GetListAsync without sorting, paging or details, for the total behind a
    /// page.
    /// </summary>
    Task<long> GetCountAsync(Guid? productId, DateTime? productionDateMin, DateTime? productionDateMax, Guid? roomId, Guid? shelfId,
        decimal? numMin, decimal? numMax, bool? ignoreEmpty, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the count, this adds sorting, paging and includeDetails, and none of these parameters
    /// has a default.
    /// </summary>
    Task<List<ProductSku>> GetListAsync(Guid? productId, DateTime? productionDateMin, DateTime? productionDateMax, Guid? roomId, Guid? shelfId,
        decimal? numMin, decimal? numMax, bool? ignoreEmpty, string? sorting, int maxResultCount, int skipCount, bool includeDetails,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// SKUs of the given (child) products at the same room, shelf and production date.
    /// </summary>
    Task<List<ProductSku>> GetChildrenAsync(List<Guid> productIds, Guid roomId, Guid? shelfId, DateTime? productionDate,
        CancellationToken cancellationToken = default);
}
