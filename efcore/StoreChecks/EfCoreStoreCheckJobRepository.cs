/*
 * Answers list pages for store check jobs. GetCountAsync and GetListAsync pass the same optional
 * criteria through ApplyFilter, so a page and its total agree on which rows match. Only
 * GetListAsync can switch to WithDetailsAsync, and it then sorts by a dynamic LINQ string and
 * pages the result.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.StoreCheckJobs;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.StoreChecks;

public class EfCoreStoreCheckJobRepository : EfCoreRepository<SparePartManagementDbContext, StoreCheckJob, Guid>,
    IStoreCheckJobRepository
{
    public EfCoreStoreCheckJobRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// GetListAsync uses this when includeDetails is true. The two Include calls load each job's
    /// Plan and Room in the same query.
    /// </summary>
    public override async Task<IQueryable<StoreCheckJob>> WithDetailsAsync()
    {
        return (await GetQueryableAsync()).Include(x => x.Plan).Include(x => x.Room);
    }

    public virtual async Task<long> GetCountAsync(string? filterText = null, Guid? planId = null,
        Guid? roomId = null, DateTime? dateBeginMin = null, DateTime? dateBeginMax = null,
        DateTime? dateEndMin = null, DateTime? dateEndMax = null, StoreCheckJobStatus? status = null,
        bool? expired = null, CancellationToken cancellationToken = default)
    {
        return await ApplyFilter(await GetQueryableAsync(), filterText, planId, roomId, dateBeginMin, dateBeginMax,
            dateEndMin, dateEndMax, status, expired).LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<StoreCheckJob>> GetListAsync(string? filterText = null, Guid? planId = null,
        Guid? roomId = null, DateTime? dateBeginMin = null, DateTime? dateBeginMax = null,
        DateTime? dateEndMin = null, DateTime? dateEndMax = null, StoreCheckJobStatus? status = null,
        bool? expired = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        bool includeDetails = false, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(includeDetails ? await WithDetailsAsync() : await GetQueryableAsync(), filterText,
            planId, roomId, dateBeginMin, dateBeginMax, dateEndMin, dateEndMax, status, expired);
        // System.Linq.Dynamic.Core parses the sort text at run time, so it must name StoreCheckJob
        // members, for example "Title asc". Null or blank falls back to the latest DateBegin
        // first.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting)
            ? nameof(StoreCheckJob.DateBegin) + " desc"
            : sorting);
        // PageBy skips skipCount rows and takes maxResultCount. With the defaults of 0 and
        // int.MaxValue, the whole filtered set comes back.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    protected virtual IQueryable<StoreCheckJob> ApplyFilter(IQueryable<StoreCheckJob> query, string? filterText,
        Guid? planId, Guid? roomId, DateTime? dateBeginMin, DateTime? dateBeginMax, DateTime? dateEndMin,
        DateTime? dateEndMax, StoreCheckJobStatus? status, bool? expired)
    {
        // Read once so that every row in the query is compared with the same instant, in local
        // server time.
        var now = DateTime.Now;
        // Each WhereIf adds its condition only when its argument is set, so all nulls return every
        // job, and the date bounds include both ends. With expired true, only jobs past DateEnd
        // that are neither Finished nor Canceled are kept. With false, every other job is kept,
        // including finished jobs past their end.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x => x.Title.Contains(filterText!) ||
                (x.Remark != null && x.Remark.Contains(filterText!)))
            .WhereIf(planId.HasValue, x => x.PlanId == planId)
            .WhereIf(roomId.HasValue, x => x.RoomId == roomId)
            .WhereIf(dateBeginMin.HasValue, x => x.DateBegin >= dateBeginMin!.Value)
            .WhereIf(dateBeginMax.HasValue, x => x.DateBegin <= dateBeginMax!.Value)
            .WhereIf(dateEndMin.HasValue, x => x.DateEnd >= dateEndMin!.Value)
            .WhereIf(dateEndMax.HasValue, x => x.DateEnd <= dateEndMax!.Value)
            .WhereIf(status.HasValue, x => x.Status == status)
            .WhereIf(expired.HasValue, x => (x.DateEnd < now && x.Status != StoreCheckJobStatus.Finished &&
                                             x.Status != StoreCheckJobStatus.Canceled) == expired!.Value);
    }
}
