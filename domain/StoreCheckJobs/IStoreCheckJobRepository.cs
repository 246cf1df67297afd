/*
 * Repository of check jobs that counts and pages them by optional filters. A null filter is not
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.StoreCheckJobs;

public interface IStoreCheckJobRepository : IRepository<StoreCheckJob, Guid>
{
    /// <summary>
    /// <paramref name="expired"/>: the job's end has passed while it is not finished or cancelled
    /// (true), or not (false).
    /// </summary>
    Task<long> GetCountAsync(string? filterText = null, Guid? planId = null, Guid? roomId = null,
        DateTime? dateBeginMin = null, DateTime? dateBeginMax = null, DateTime? dateEndMin = null,
        DateTime? dateEndMax = null, StoreCheckJobStatus? status = null, bool? expired = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same filters as GetCountAsync, so a page and its total agree. It then sorts, skips
    /// skipCount jobs and returns at most maxResultCount. By default that is every job that
    /// matches.
    /// </summary>
    Task<List<StoreCheckJob>> GetListAsync(string? filterText = null, Guid? planId = null, Guid? roomId = null,
        DateTime? dateBeginMin = null, DateTime? dateBeginMax = null, DateTime? dateEndMin = null,
        DateTime? dateEndMax = null, StoreCheckJobStatus? status = null, bool? expired = null,
        string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, bool includeDetails = false,
        CancellationToken cancellationToken = default);
}
