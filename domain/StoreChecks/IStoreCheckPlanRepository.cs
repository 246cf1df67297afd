/*
 * Repository of check plans with an optional filter for each argument, so a null argument is not
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.StoreChecks;

public interface IStoreCheckPlanRepository : IRepository<StoreCheckPlan, Guid>
{
    Task<long> GetCountAsync(string? filterText = null, DateTime? dateBeginMin = null, DateTime? dateBeginMax = null,
        StoreCheckPlanType? planType = null, StoreCheckPlanStatus? status = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same filters as GetCountAsync, then sorts, skips skipCount plans and returns at
    /// most maxResultCount plans.
    /// </summary>
    Task<List<StoreCheckPlan>> GetListAsync(string? filterText = null, DateTime? dateBeginMin = null,
        DateTime? dateBeginMax = null, StoreCheckPlanType? planType = null, StoreCheckPlanStatus? status = null,
        string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, bool includeDetails = false,
        CancellationToken cancellationToken = default);
}
