/*
 * Serves request forms to list pages and counts them per day. GetCountAsync and GetListAsync push
 * the same long set of optional criteria through ApplyFilter. That filter also narrows rows to the
 * caller's own forms or to a given id set, so a page and its count cover the same rows.
 * GetCountByCreationTimeAsync counts one calendar day's forms outside the global query filters.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.RequestForms;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.RequestForms;

public class EfCoreRequestFormRepository : EfCoreRepository<SparePartManagementDbContext, RequestForm, Guid>, IRequestFormRepository
{
    public EfCoreRequestFormRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// GetListAsync picks this when includeDetails is true, so each form arrives with its Items and
    /// Attachments.
    /// </summary>
    public override async Task<IQueryable<RequestForm>> WithDetailsAsync()
    {
        return (await GetQueryableAsync()).Include(x => x.Items).Include(x => x.Attachments);
    }

    /// <summary>
    /// Has no sorting or paging. Pass the same criteria as GetListAsync so the total matches the
    /// page.
    /// </summary>
    public virtual async Task<long> GetCountAsync(string filterText, string title, Guid? roomId, Guid? requestUserId, DateTime? requestDateMin,
        DateTime? requestDateMax, string requestUserName, RequestFormState? state, Guid? toRoomId, RequestFormType? formType,
        string code, Guid? requestOrganizationUnitId, string requestOrganizationUnitName, string userPlace, string cancelRemark,
        string dockNo, DateTime? planUseTimeMin, DateTime? planUseTimeMax, string remark, Guid[] ids, Guid currentUserId,
        RequestFormBusinessType? businessType, string businessKey, CancellationToken cancellationToken = default)
    {
        // Uses the plain queryable because a count never reads the child collections.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, title, roomId, requestUserId, requestDateMin, requestDateMax,
            requestUserName, state, toRoomId, formType, code, requestOrganizationUnitId, requestOrganizationUnitName, userPlace,
            cancelRemark, dockNo, planUseTimeMin, planUseTimeMax, remark, ids, currentUserId, businessType, businessKey);
        return await query.LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<RequestForm>> GetListAsync(string filterText, string title, Guid? roomId, Guid? requestUserId,
        DateTime? requestDateMin, DateTime? requestDateMax, string requestUserName, RequestFormState? state, Guid? toRoomId,
        RequestFormType? formType, string code, Guid? requestOrganizationUnitId, string requestOrganizationUnitName, string userPlace,
        string cancelRemark, string dockNo, DateTime? planUseTimeMin, DateTime? planUseTimeMax, string remark, Guid[] ids,
        Guid currentUserId, RequestFormBusinessType? businessType = null, string businessKey = null, string sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, bool includeDetails = false, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(includeDetails ? await WithDetailsAsync() : await GetQueryableAsync(), filterText, title, roomId,
            requestUserId, requestDateMin, requestDateMax, requestUserName, state, toRoomId, formType, code, requestOrganizationUnitId,
            requestOrganizationUnitName, userPlace, cancelRemark, dockNo, planUseTimeMin, planUseTimeMax, remark, ids, currentUserId,
            businessType, businessKey);
        // The sort text is parsed at run time and must name RequestForm members. Blank means the
        // newest CreationTime first.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? $"{nameof(RequestForm.CreationTime)} desc" : sorting);
        // Skips skipCount rows and takes maxResultCount. The defaults return every match.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    public virtual async Task<long> GetCountByCreationTimeAsync(DateTime day, CancellationToken cancellationToken = default)
    {
        // The day becomes a half-open range. A value of 14:30 gives begin at 00:00 that day and
        // end at 00:00 the next. A form created exactly at the next midnight therefore counts
        // toward the next day.
        var begin = day.Date;
        var end = begin.AddDays(1);
        // IgnoreQueryFilters drops EF Core's global query filters, so rows those filters would
        // hide are counted too.
        return await (await GetDbSetAsync()).IgnoreQueryFilters()
            .LongCountAsync(x => x.CreationTime >= begin && x.CreationTime < end, cancellationToken);
    }

    /// <summary>
    /// ids 为空时只查当前用户创建或申请的单据；否则只查 ids 中的单据（我审核的）
    /// </summary>
    protected virtual IQueryable<RequestForm> ApplyFilter(IQueryable<RequestForm> query, string filterText, string title, Guid? roomId,
        Guid? requestUserId, DateTime? requestDateMin, DateTime? requestDateMax, string requestUserName, RequestFormState? state,
        Guid? toRoomId, RequestFormType? formType, string code, Guid? requestOrganizationUnitId, string requestOrganizationUnitName,
        string userPlace, string cancelRemark, string dockNo, DateTime? planUseTimeMin, DateTime? planUseTimeMax, string remark,
        Guid[] ids, Guid currentUserId, RequestFormBusinessType? businessType, string businessKey)
    {
        // An empty ids array is not null, so it takes the first branch and matches no form.
        // Whenever ids is given, currentUserId plays no part. Each later condition applies only
        // when its argument is set. Text fields match by substring, while businessKey must match
        // exactly, and the date bounds include both ends.
        return query
            .WhereIf(ids != null, x => ids.Contains(x.Id))
            .WhereIf(ids == null, x => x.CreatorId == currentUserId || x.RequestUserId == currentUserId)
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x => x.Code.Contains(filterText) || x.Title.Contains(filterText)
                || x.RequestUserName.Contains(filterText) || x.Remark.Contains(filterText))
            .WhereIf(!string.IsNullOrWhiteSpace(title), x => x.Title.Contains(title))
            .WhereIf(roomId.HasValue, x => x.RoomId == roomId)
            .WhereIf(requestUserId.HasValue, x => x.RequestUserId == requestUserId)
            .WhereIf(requestDateMin.HasValue, x => x.RequestDate >= requestDateMin)
            .WhereIf(requestDateMax.HasValue, x => x.RequestDate <= requestDateMax)
            .WhereIf(!string.IsNullOrWhiteSpace(requestUserName), x => x.RequestUserName.Contains(requestUserName))
            .WhereIf(state.HasValue, x => x.State == state)
            .WhereIf(toRoomId.HasValue, x => x.ToRoomId == toRoomId)
            .WhereIf(formType.HasValue, x => x.FormType == formType)
            .WhereIf(!string.IsNullOrWhiteSpace(code), x => x.Code.Contains(code))
            .WhereIf(requestOrganizationUnitId.HasValue, x => x.RequestOrganizationUnitId == requestOrganizationUnitId)
            .WhereIf(!string.IsNullOrWhiteSpace(requestOrganizationUnitName), x => x.RequestOrganizationUnitName.Contains(requestOrganizationUnitName))
            .WhereIf(!string.IsNullOrWhiteSpace(userPlace), x => x.UserPlace.Contains(userPlace))
            .WhereIf(!string.IsNullOrWhiteSpace(cancelRemark), x => x.CancelRemark.Contains(cancelRemark))
            .WhereIf(!string.IsNullOrWhiteSpace(dockNo), x => x.DockNo.Contains(dockNo))
            .WhereIf(planUseTimeMin.HasValue, x => x.PlanUseTime >= planUseTimeMin)
            .WhereIf(planUseTimeMax.HasValue, x => x.PlanUseTime <= planUseTimeMax)
            .WhereIf(!string.IsNullOrWhiteSpace(remark), x => x.Remark.Contains(remark))
            .WhereIf(businessType.HasValue, x => x.BusinessType == businessType)
            .WhereIf(!string.IsNullOrWhiteSpace(businessKey), x => x.BusinessKey == businessKey);
    }
}
