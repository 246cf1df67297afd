/*
 * Aggregate for one stock-in or stock-out form, holding its items and attached images.
 * StoreFormManager posts and cancels it. A return form links back through StoreFormId to the out
 * form it returns. CheckAndSetIsReturned rolls the items' returned flags up to the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.StoreForms;

/// <summary>
/// 出入库单
/// </summary>
public class StoreForm : AggregateRoot<Guid>, IMultiTenant, IHasCreationTime, IMayHaveCreator, ISoftDelete
{
    public Guid? TenantId { get; protected set; }
    public DateTime CreationTime { get; set; }
    /// <summary>创建人，建单时取操作人</summary>
    public Guid? CreatorId { get; set; }
    public bool IsDeleted { get; set; }

    public string? Title { get; set; }
    public string? Batch { get; set; }
    public StoreFormType FormType { get; set; }
    public StoreFormStatus Status { get; set; }
    public Guid? RequestFormId { get; set; }
    /// <summary>归还单所归还的出库单</summary>
    public Guid? StoreFormId { get; set; }
    public Guid? StoreCheckFormId { get; set; }
    public Guid? OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public DateTime OperationTime { get; set; }
    public Guid? OrganizationUnitId { get; set; }
    public string? OrganizationUnitDisplay { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// StoreFormManager.CancelAsync refuses to cancel draft and invalid forms.
    /// </summary>
    public bool IsDraft { get; set; }
    public bool IsNeedReturn { get; set; }
    public bool IsReturned { get; set; }
    public bool IsReturnedMaterial { get; set; }
    /// <summary>已作废</summary>
    public bool IsInvalid { get; set; }
    public Guid? DeviceId { get; protected set; }

    public List<StoreFormItem> Items { get; protected set; } = new();
    public List<StoreFormImage> Images { get; protected set; } = new();

    protected StoreForm()
    {
    }

    public StoreForm(Guid id) : base(id)
    {
    }

    /// <summary>
    /// A file token already on the form is ignored, which matches the image key of form id plus
    /// token.
    /// </summary>
    public void AddImage(string fileToken, string fileName, long? fileSize, string fileContentType, bool isSignature)
    {
        if (Images.Any(x => x.FileToken == fileToken))
        {
            return;
        }
        Images.Add(new StoreFormImage(Id, fileToken, fileName, fileSize, fileContentType, isSignature));
    }

    public void SetDeviceId(Guid deviceId)
    {
        DeviceId = deviceId;
    }

    /// <summary>
    /// 需归还的明细全部归还后，单据标记为已归还
    /// </summary>
    public void CheckAndSetIsReturned()
    {
        // Items with IsMustReturned null or false are ignored. Example: with two must-return items
        // and only one returned, IsReturned is left unchanged; once both are returned it becomes
        // true. This method never clears the flag, and it leaves a form with no must-return items
        // as it is.
        var mustReturn = Items.Where(x => x.IsMustReturned == true).ToList();
        if (mustReturn.Count > 0 && mustReturn.All(x => x.IsReturned))
        {
            IsReturned = true;
        }
    }
}
