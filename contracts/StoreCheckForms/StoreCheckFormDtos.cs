/*
 * Defines the check-form shapes: the form read model with its items and counting users,
 * per-product views of a form, create and update inputs, list and item filters, and export inputs.
 * A form's plan and job are optional, while a room is required on create and on update. Input
 * items nest through Children of their own type, while read items carry only a ParentId. The
 * update item has NewNum but no BeforeNum, so only the create item holds a prior quantity.
 */
using System;
using System.Collections.Generic;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.SparePartManagement.StoreCheckJobs;
using Jalrinix.SparePartManagement.StoreChecks;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.StoreCheckForms;

public class StoreCheckFormDto : FullAuditedEntityDto<Guid>
{
    public string Batch { get; set; }
    public string? Title { get; set; }
    public string? Remark { get; set; }
    public StoreCheckFormStatus Status { get; set; }
    /// <summary>
    /// Room, Plan and Job are each an optional expanded object beside its id; being nullable, a
    /// response may fill only the ids.
    /// </summary>
    public Guid? RoomId { get; set; }
    public StoreRoomDto? Room { get; set; }
    public Guid? PlanId { get; set; }
    public StoreCheckPlanDto? Plan { get; set; }
    public Guid? JobId { get; set; }
    public StoreCheckJobDto? Job { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public DateTime? CheckBegin { get; set; }
    public DateTime? CheckEnd { get; set; }
    public int AbnormalCount { get; set; }
    /// <summary>
    /// Items and Users start as empty lists, so a form without details serializes them as empty
    /// rather than null.
    /// </summary>
    public List<StoreCheckFormItemDto> Items { get; set; } = new();
    public List<StoreCheckFormUserDto> Users { get; set; } = new();
    /// <summary>
    /// The current user may count this form (draft or re-check, in the room's organization unit).
    /// </summary>
    public bool CheckabledCurrentUser { get; set; }
}

public class StoreCheckFormItemDto : EntityDto<Guid>
{
    public Guid FormId { get; set; }
    public Guid? ParentId { get; set; }
    public Guid ProductId { get; set; }
    public ProductDto? Product { get; set; }
    public Guid? SkuId { get; set; }
    public Guid RoomId { get; set; }
    public StoreRoomDto? Room { get; set; }
    public Guid? ShelfId { get; set; }
    public StoreRoomAreaDto? RoomArea { get; set; }
    public DateTime? ProductionDate { get; set; }
    /// <summary>
    /// BeforeNum is required while NewNum is nullable, so an item can exist with no new quantity
    /// recorded.
    /// </summary>
    public decimal BeforeNum { get; set; }
    public decimal? NewNum { get; set; }
    public bool IsEndNode { get; set; }
    public int Sort { get; set; }
    public string? Remark { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public DateTime? CheckTime { get; set; }
    /// <summary>
    /// 盘盈, 盘亏, 正常 or 未盘点.
    /// </summary>
    public string CheckResult { get; set; }
}

public class StoreCheckFormUserDto : EntityDto<Guid>
{
    public Guid FormId { get; set; }
    /// <summary>
    /// ItemId is non-nullable, so every user entry refers to a single item of the form.
    /// </summary>
    public Guid ItemId { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public DateTime? CheckTime { get; set; }
}

public class StoreCheckFormProductDto
{
    public Guid FormId { get; set; }
    public Guid ProductId { get; set; }
    public ProductDto Product { get; set; }
    public int Sort { get; set; }
    public bool IsPending { get; set; }
    public bool IsCanceled { get; set; }
    /// <summary>
    /// Uses ProductStatusInCheckEnum (Success, InProgress), not the query enum taken by
    /// StoreCheckFormProductRequestDto.
    /// </summary>
    public ProductStatusInCheckEnum Status { get; set; }
    /// <summary>
    /// The number of the product's items counted so far (pending products only).
    /// </summary>
    public int CheckNum { get; set; }
    public List<StoreCheckFormItemDto> Items { get; set; } = new();
}

public class StoreCheckFormCreateDto
{
    public Guid? JobId { get; set; }
    public Guid? PlanId { get; set; }
    /// <summary>
    /// RoomId is the only required id; JobId and PlanId are nullable, so the input allows a form
    /// that has no plan or job.
    /// </summary>
    public Guid RoomId { get; set; }
    /// <summary>
    /// The products to count; none = every product with stock in the room.
    /// </summary>
    public List<StoreCheckFormProductCreateDto>? Products { get; set; }
    public string? Remark { get; set; }
    public string? Title { get; set; }
    public DateTime? CheckBegin { get; set; }
    public DateTime? CheckEnd { get; set; }
}

public class StoreCheckFormProductCreateDto
{
    public Guid ProductId { get; set; }
    public int Sort { get; set; }
}

public class StoreCheckFormProductDeleteDto
{
    public Guid FormId { get; set; }
    public Guid ProductId { get; set; }
}

/// <summary>
/// Carries BeforeNum, unlike the update item. Children has no initializer, so a leaf item has null
/// rather than an empty list.
/// </summary>
public class StoreCheckFormItemCreateDto
{
    public Guid ProductId { get; set; }
    public Guid? SkuId { get; set; }
    public Guid? ShelfId { get; set; }
    public DateTime? ProductionDate { get; set; }
    public decimal BeforeNum { get; set; }
    public decimal? NewNum { get; set; }
    public int Sort { get; set; }
    public string? Remark { get; set; }
    public List<StoreCheckFormItemCreateDto>? Children { get; set; }
}

/// <summary>
/// A counted item: an existing one by its id, else a new one (found during the count; it must name
/// its location).
/// </summary>
public class StoreCheckFormItemUpdateDto
{
    /// <summary>
    /// A non-nullable Guid, so an entry sent without an id deserializes with Guid.Empty.
    /// </summary>
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public Guid? SkuId { get; set; }
    public Guid? ShelfId { get; set; }
    public DateTime? ProductionDate { get; set; }
    /// <summary>
    /// Only the new quantity is sent; this type has no BeforeNum.
    /// </summary>
    public decimal? NewNum { get; set; }
    public int Sort { get; set; }
    public string? Remark { get; set; }
    public List<StoreCheckFormItemUpdateDto>? Children { get; set; }
}

/// <summary>
/// IsDraft is a plain bool, so a body that omits it binds false, which is the submit case.
/// </summary>
public class StoreCheckFormUpdateDto
{
    /// <summary>
    /// Save only (true) or submit the count (false).
    /// </summary>
    public bool IsDraft { get; set; }
    public Guid RoomId { get; set; }
    public string? Title { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// Products left out of the count.
    /// </summary>
    public List<Guid>? DeletedProducts { get; set; }
    /// <summary>
    /// A body that omits Items keeps this empty list rather than null.
    /// </summary>
    public List<StoreCheckFormItemUpdateDto> Items { get; set; } = new();
}

public class GetStoreCheckFormsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? PlanId { get; set; }
    public Guid? JobId { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public StoreCheckFormStatus? Status { get; set; }
    /// <summary>
    /// Only the forms the current user is auditing.
    /// </summary>
    public bool OnlyMyAuditing { get; set; }
    /// <summary>
    /// A plain bool, so details are not requested unless the caller sets it.
    /// </summary>
    public bool IncludeDetails { get; set; }
}

/// <summary>
/// Does not inherit a paging type and lacks Status and OnlyMyAuditing, so an export cannot filter
/// by them.
/// </summary>
public class StoreCheckFormExcelDownloadDto
{
    public string DownloadToken { get; set; }
    public string? FilterText { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? PlanId { get; set; }
    public Guid? JobId { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
}

public class GetDetailsAsExcelFileInput
{
    public string DownloadToken { get; set; }
}

/// <summary>
/// FormId is required; IncludeProduct and IncludeSkus bind false when omitted.
/// </summary>
public class GetStoreCheckFormItemsRequestDto : PagedAndSortedResultRequestDto
{
    public Guid FormId { get; set; }
    public string? FilterText { get; set; }
    /// <summary>
    /// Counted items (true), uncounted (false) or all (null).
    /// </summary>
    public bool? Checked { get; set; }
    public bool IncludeProduct { get; set; }
    public bool IncludeSkus { get; set; }
}

/// <summary>
/// Extends PagedResultRequestDto, so it pages but has no Sorting field.
/// </summary>
public class StoreCheckFormProductRequestDto : PagedResultRequestDto
{
    public Guid FormId { get; set; }
    /// <summary>
    /// Non-nullable, so omitting Status sends Checked (0); no value requests every product at once.
    /// </summary>
    public ProductStatusInCheckEnumToQuery Status { get; set; }
    public string? SearchText { get; set; }
}

/// <summary>
/// Both this enum and ProductStatusInCheckEnum use 0 and 1, but their names differ and nothing in
/// these types maps one onto the other.
/// </summary>
public enum ProductStatusInCheckEnumToQuery
{
    Checked = 0,
    Pending = 1
}

public enum ProductStatusInCheckEnum
{
    Success = 0,
    InProgress = 1
}
