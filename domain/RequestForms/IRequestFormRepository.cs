/*
 * Query contract for request forms. The count and list methods take the same filters, so a page
 * and its total can be built from one set of arguments; the list adds sorting, paging and whether
 * to load details. The per-day count spans soft-deleted forms as well, which suits numbering that
 * must not repeat.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.RequestForms;

public interface IRequestFormRepository : IRepository<RequestForm, Guid>
{
    /// <summary>
    /// currentUserId：只统计与当前用户相关（创建人或申请人）的单据
    /// </summary>
    Task<long> GetCountAsync(string filterText, string title, Guid? roomId, Guid? requestUserId, DateTime? requestDateMin,
        DateTime? requestDateMax, string requestUserName, RequestFormState? state, Guid? toRoomId, RequestFormType? formType,
        string code, Guid? requestOrganizationUnitId, string requestOrganizationUnitName, string userPlace, string cancelRemark,
        string dockNo, DateTime? planUseTimeMin, DateTime? planUseTimeMax, string remark, Guid[] ids, Guid currentUserId,
        RequestFormBusinessType? businessType, string businessKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the count, businessType and businessKey are optional here, and maxResultCount
    /// defaults to int.MaxValue, so a call without paging returns every match.
    /// </summary>
    Task<List<RequestForm>> GetListAsync(string filterText, string title, Guid? roomId, Guid? requestUserId, DateTime? requestDateMin,
        DateTime? requestDateMax, string requestUserName, RequestFormState? state, Guid? toRoomId, RequestFormType? formType,
        string code, Guid? requestOrganizationUnitId, string requestOrganizationUnitName, string userPlace, string cancelRemark,
        string dockNo, DateTime? planUseTimeMin, DateTime? planUseTimeMax, string remark, Guid[] ids, Guid currentUserId,
        RequestFormBusinessType? businessType = null, string businessKey = null, string sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, bool includeDetails = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// 当天（含已删除）创建的单据数
    /// </summary>
    Task<long> GetCountByCreationTimeAsync(DateTime day, CancellationToken cancellationToken = default);
}
