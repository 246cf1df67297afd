/*
 * Counts and lists store check plans through one shared filter, so totals and pages match. The
 * filter covers name or description text, a DateBegin range, plan type and status. Listing then
 * sorts by a dynamic LINQ string and pages.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.StoreChecks;

public class EfCoreStoreCheckPlanRepository : EfCoreRepository<SparePartManagementDbContext, StoreCheckPlan, Guid>,
    IStoreCheckPlanRepository
{
    public EfCoreStoreCheckPlanRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public virtual async Task<long> GetCountAsync(string? filterText = null, DateTime? dateBeginMin = null,
        DateTime? dateBeginMax = null, StoreCheckPlanType? planType = null, StoreCheckPlanStatus? status = null,
        CancellationToken cancellationToken = default)
    {
        return await ApplyFilter(await GetQueryableAsync(), filterText, dateBeginMin, dateBeginMax, planType, status)
            .LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<StoreCheckPlan>> GetListAsync(string? filterText = null,
        DateTime? dateBeginMin = null, DateTime? dateBeginMax = null, StoreCheckPlanType? planType = null,
        StoreCheckPlanStatus? status = null, string? sorting = null, int maxResultCount = int.MaxValue,
        int skipCount = 0, bool includeDetails = false, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, dateBeginMin, dateBeginMax, planType, status);
        // The sort text is parsed at run time and must name StoreCheckPlan members. Blank or null
        // gives the newest CreationTime first.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting)
            ? nameof(StoreCheckPlan.CreationTime) + " desc"
            : sorting);
        // Skip then take. The defaults return every matching plan in one list.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    protected virtual IQueryable<StoreCheckPlan> ApplyFilter(IQueryable<StoreCheckPlan> query, string? filterText,
        DateTime? dateBeginMin, DateTime? dateBeginMax, StoreCheckPlanType? planType, StoreCheckPlanStatus? status)
    {
        // Each condition applies only when its argument is given. Text matches a substring of
        // Name, or of Description when that is not null. DateBegin bounds include both ends.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x => x.Name.Contains(filterText!) ||
                (x.Description != null && x.Description.Contains(filterText!)))
            .WhereIf(dateBeginMin.HasValue, x => x.DateBegin >= dateBeginMin!.Value)
            .WhereIf(dateBeginMax.HasValue, x => x.DateBegin <= dateBeginMax!.Value)
            .WhereIf(planType.HasValue, x => x.PlanType == planType)
            .WhereIf(status.HasValue, x => x.Status == status);
    }
}
