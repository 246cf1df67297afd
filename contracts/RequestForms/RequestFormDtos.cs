/*
 * Defines the data shapes for request forms: the read model with its items, attachments and
 * process tasks, the create and update inputs built on a shared edit base, the list filter and its
 * export variant, and the small inputs for cancel and state change. The input items nest children
 * as trees, while the read item has only a ParentId. Code, State, Batch and CancelRemark appear
 * only on the read side, so no edit input can set them.
 */
using System;
using System.Collections.Generic;
using Jalrinix.AbpFlowable.ProcessTasks.Dtos;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.RequestForms;

public class RequestFormDto : FullAuditedEntityDto<Guid>
{
    public string Code { get; set; }
    public string Title { get; set; }
    public string Batch { get; set; }
    public RequestFormType FormType { get; set; }
    public RequestFormState State { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? ToRoomId { get; set; }
    public Guid? RequestUserId { get; set; }
    public string RequestUserName { get; set; }
    public DateTime? RequestDate { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    public string UserPlace { get; set; }
    public string CancelRemark { get; set; }
    public string DockNo { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public string Remark { get; set; }
    public RequestFormBusinessType? BusinessType { get; set; }
    public string BusinessKey { get; set; }
    public string BusinessName { get; set; }
    public List<RequestFormItemDto> Items { get; set; } = new();
    public List<RequestFormAttachmentDto> Attachments { get; set; } = new();
    /// <summary>
    /// Unlike Items and Attachments, which start as empty lists, this list has no initializer and
    /// stays null unless it is assigned.
    /// </summary>
    public List<ProcessTaskDto> ProcessTaskDtos { get; set; }
}

public class RequestFormItemDto : EntityDto<Guid>
{
    /// <summary>
    /// Unlike the create item, this item has no Children list; ParentId is its only link to another
    /// item.
    /// </summary>
    public Guid? ParentId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? ProductSkuId { get; set; }
    public Guid? ToRoomId { get; set; }
    public Guid? ToShelfId { get; set; }
    public decimal Num { get; set; }
    public decimal? Price { get; set; }
    public string Remark { get; set; }
    public string AssetCodes { get; set; }
    public bool? IsMustReturned { get; set; }
}

public class RequestFormAttachmentDto
{
    public string FileToken { get; set; }
    public string FileName { get; set; }
    /// <summary>
    /// A non-nullable long, so an attachment sent without a size binds as 0. FileDescriptor in the
    /// store-form DTOs uses long? instead.
    /// </summary>
    public long FileSize { get; set; }
    public string FileType { get; set; }
}

/// <summary>
/// Abstract, so it is bound only through its create and update subclasses. Both add an item list,
/// and the create subclass also adds the type fields.
/// </summary>
public abstract class RequestFormEditDto
{
    public string Title { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? ToRoomId { get; set; }
    public Guid? RequestUserId { get; set; }
    public string RequestUserName { get; set; }
    public DateTime? RequestDate { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    public string UserPlace { get; set; }
    public string DockNo { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public string Remark { get; set; }
    /// <summary>更新时 null：附件不变</summary>
    public List<RequestFormAttachmentDto> Attachments { get; set; }
}

public class RequestFormCreateDto : RequestFormEditDto
{
    /// <summary>
    /// FormType and the Business fields exist only on the create input, so RequestFormUpdateDto
    /// cannot change them after creation.
    /// </summary>
    public RequestFormType FormType { get; set; }
    public RequestFormBusinessType? BusinessType { get; set; }
    public string BusinessKey { get; set; }
    public string BusinessName { get; set; }
    /// <summary>
    /// A body that omits Items keeps this empty list rather than null.
    /// </summary>
    public List<RequestFormItemCreateDto> Items { get; set; } = new();
}

public class RequestFormUpdateDto : RequestFormEditDto
{
    /// <summary>
    /// Each top-level entry is a RequestFormItemUpdateDto and so can carry an Id.
    /// </summary>
    public List<RequestFormItemUpdateDto> Items { get; set; } = new();
}

/// <summary>
/// Entries form a tree through Children. Children has no initializer, so a leaf carries null rather
/// than an empty list.
/// </summary>
public class RequestFormItemCreateDto
{
    public Guid ProductId { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? ProductSkuId { get; set; }
    public Guid? ToRoomId { get; set; }
    public Guid? ToShelfId { get; set; }
    public decimal Num { get; set; }
    public decimal? Price { get; set; }
    public string Remark { get; set; }
    public string AssetCodes { get; set; }
    public bool? IsMustReturned { get; set; }
    /// <summary>耗材</summary>
    public List<RequestFormItemCreateDto> Children { get; set; }
}

public class RequestFormItemUpdateDto : RequestFormItemCreateDto
{
    /// <summary>
    /// Children is inherited as List&lt;RequestFormItemCreateDto&gt;, so only top-level entries
    /// have an Id; nested entries bind to the base type, which has none.
    /// </summary>
    public Guid? Id { get; set; }
}

/// <summary>
/// SkipCount, MaxResultCount and Sorting come from PagedAndSortedResultRequestDto. RequestDate and
/// PlanUseTime are each bounded by a Min and Max pair.
/// </summary>
public class GetRequestFormsInput : PagedAndSortedResultRequestDto
{
    /// <summary>
    /// A plain bool, so an omitted value binds as false.
    /// </summary>
    public bool OnlyMyAuditing { get; set; }
    public RequestFormType? FormType { get; set; }
    public string FilterText { get; set; }
    public string Title { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? RequestUserId { get; set; }
    public DateTime? RequestDateMin { get; set; }
    public DateTime? RequestDateMax { get; set; }
    public string RequestUserName { get; set; }
    public RequestFormState? State { get; set; }
    public Guid? ToRoomId { get; set; }
    public string Code { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    public string UserPlace { get; set; }
    public string CancelRemark { get; set; }
    public string DockNo { get; set; }
    public DateTime? PlanUseTimeMin { get; set; }
    public DateTime? PlanUseTimeMax { get; set; }
    public string Remark { get; set; }
    public RequestFormBusinessType? BusinessType { get; set; }
    public string BusinessKey { get; set; }
}

/// <summary>
/// Inherits every list filter plus the paging and sorting fields, and adds only the token.
/// </summary>
public class RequestFormExcelDownloadDto : GetRequestFormsInput
{
    public string DownloadToken { get; set; }
}

/// <summary>
/// Export row: a subset of the read model with no ids, batch, rooms, items or business fields.
/// </summary>
public class RequestFormExcelDto
{
    public string Code { get; set; }
    public string Title { get; set; }
    public RequestFormType FormType { get; set; }
    public RequestFormState State { get; set; }
    public string RequestUserName { get; set; }
    public DateTime? RequestDate { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    public string UserPlace { get; set; }
    public string DockNo { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public string CancelRemark { get; set; }
    public string Remark { get; set; }
}

public class CancelRequestFormDto
{
    /// <summary>
    /// Non-nullable, so a body that omits the id binds Guid.Empty.
    /// </summary>
    public Guid RequestFormId { get; set; }
    public string Remark { get; set; }
}

public class UpdateRequestFormStateDto
{
    /// <summary>
    /// Nullable here, unlike CancelRequestFormDto.RequestFormId, and it is the only field of this
    /// input.
    /// </summary>
    public Guid? RequestFormId { get; set; }
}
