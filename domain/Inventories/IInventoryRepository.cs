/*
 * Adds two queries over the inventory ledger to the generic repository: a count and a sorted,
 * paged list that take the same filters. Every filter defaults to null, and quantity and
 * operation-time filters come as min and max pairs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.Inventories;

public interface IInventoryRepository : IRepository<Inventory, Guid>
{
    Task<long> GetCountAsync(string? filterText = null, Guid? productId = null,
        InventoryOperateType? operateType = null, decimal? numMin = null, decimal? numMax = null,
        string? batch = null, bool? isAccounOf = null, string? operatorName = null, Guid? operatorId = null,
        DateTime? operationTimeMin = null, DateTime? operationTimeMax = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// With no paging given, the list skips 0 rows and takes up to int.MaxValue; GetCountAsync with
    /// the same filters gives the total for a paged list.
    /// </summary>
    Task<List<Inventory>> GetListAsync(string? filterText = null, Guid? productId = null,
        InventoryOperateType? operateType = null, decimal? numMin = null, decimal? numMax = null,
        string? batch = null, bool? isAccounOf = null, string? operatorName = null, Guid? operatorId = null,
        DateTime? operationTimeMin = null, DateTime? operationTimeMax = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default);
}
