/*
 * Aggregate for a request form with its items and attachments. Business link fields and
 * attachments change only through methods, so their rules stay on the aggregate; most other fields
 * are set directly by callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.RequestForms;

/// <summary>
/// 物资需求单（申领、移库、采购、计划、工单）
/// </summary>
public class RequestForm : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string? Code { get; set; }
    public string? Title { get; set; }
    public string? Batch { get; set; }
    public RequestFormType FormType { get; set; }
    public RequestFormState State { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? ToRoomId { get; set; }
    public Guid? RequestUserId { get; set; }
    public string? RequestUserName { get; set; }
    public DateTime? RequestDate { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string? RequestOrganizationUnitName { get; set; }
    public string? UserPlace { get; set; }
    public string? CancelRemark { get; set; }
    public string? DockNo { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// Set together by LinkBusiness, so type, key and name always come from one call.
    /// </summary>
    public RequestFormBusinessType? BusinessType { get; protected set; }
    public string? BusinessKey { get; protected set; }
    public string? BusinessName { get; protected set; }

    /// <summary>
    /// RequestFormManager.MoveAsync loads this collection before reading it, as it may not be
    /// loaded with the form.
    /// </summary>
    public List<RequestFormItem> Items { get; protected set; } = new();
    public List<RequestFormAttachment> Attachments { get; protected set; } = new();

    protected RequestForm()
    {
    }

    public RequestForm(Guid id) : base(id)
    {
    }

    public void LinkBusiness(RequestFormBusinessType? businessType, string businessKey, string businessName)
    {
        BusinessType = businessType;
        BusinessKey = businessKey;
        BusinessName = businessName;
    }

    /// <summary>
    /// A token already on the form is ignored, which matches the attachment key of form id plus
    /// token.
    /// </summary>
    public void AddAttachment(string fileToken, string fileName, long fileSize, string fileType)
    {
        if (Attachments.Any(x => x.FileToken == fileToken))
        {
            return;
        }
        Attachments.Add(new RequestFormAttachment(Id, fileToken, fileName, fileSize, fileType));
    }

    /// <summary>
    /// Sets the state whatever it was before; callers decide which states may be canceled.
    /// </summary>
    public void Cancel(string remark)
    {
        State = RequestFormState.Canceled;
        CancelRemark = remark;
    }
}
