/*
 * Defines the store-form shapes: the read model with items and image descriptors, one item input
 * used for both create and update, list and lookup filters, a joined form-and-item row with stock
 * totals, import inputs and their result, the product-history export input, and stock snapshots.
 * The update input is an empty subclass of the create input, so both accept the same fields,
 * FormType included. Item inputs nest through Children of their own type, so an Id can be sent at
 * every level.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.StoreForms;

/// <summary>
/// FileSize is long? here, unlike the long in RequestFormAttachmentDto, so an omitted size stays
/// null.
/// </summary>
public class FileDescriptor
{
    public string FileToken { get; set; }
    public string FileName { get; set; }
    public long? FileSize { get; set; }
    public string FileContentType { get; set; }
    public bool IsSignature { get; set; }
}

/// <summary>
/// Derives from EntityDto rather than an audited DTO, so IsDeleted, CreationTime, CreatorId and
/// CreatorName are declared directly.
/// </summary>
public class StoreFormDto : EntityDto<Guid>
{
    public string Title { get; set; }
    public string Batch { get; set; }
    public StoreFormType FormType { get; set; }
    public StoreFormStatus Status { get; set; }
    /// <summary>
    /// Optional links to a request form, a store form and a check form; any of them may be null.
    /// </summary>
    public Guid? RequestFormId { get; set; }
    public Guid? StoreFormId { get; set; }
    public Guid? StoreCheckFormId { get; set; }
    public Guid? OperatorId { get; set; }
    public string OperatorName { get; set; }
    public DateTime OperationTime { get; set; }
    public Guid? OrganizationUnitId { get; set; }
    public string OrganizationUnitDisplay { get; set; }
    public string Remark { get; set; }
    public bool IsDraft { get; set; }
    public bool IsNeedReturn { get; set; }
    public bool IsReturned { get; set; }
    public bool IsReturnedMaterial { get; set; }
    public bool IsInvalid { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? DeviceId { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid? CreatorId { get; set; }
    public string CreatorName { get; set; }
    /// <summary>
    /// Items and Images start as empty lists rather than null.
    /// </summary>
    public List<StoreFormItemDto> Items { get; set; } = new();
    public List<FileDescriptor> Images { get; set; } = new();
}

public class StoreFormItemDto : EntityDto<Guid>
{
    public Guid FormId { get; set; }
    public Guid? ParentId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? ProductSkuId { get; set; }
    public Guid RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public DateTime? ProductionDate { get; set; }
    public decimal Num { get; set; }
    public decimal? NumBefore { get; set; }
    public string Remark { get; set; }
    public bool? IsMustReturned { get; set; }
    public bool IsReturned { get; set; }
    public decimal ReturnedCount { get; set; }
    public Guid? StoreFormItemId { get; set; }
    public string AssetCodes { get; set; }
}

public class StoreFormCreateDto
{
    public StoreFormType FormType { get; set; }
    public List<StoreFormItemCreateDto> Items { get; set; } = new();
    public Guid? RequestFormId { get; set; }
    /// <summary>
    /// A plain bool that binds false when omitted, as do ReturnIsCompleted and IsDraft.
    /// </summary>
    public bool RequestFormIsCompleted { get; set; }
    /// <summary>归还单所归还的出库单</summary>
    public Guid? StoreFormId { get; set; }
    /// <summary>归还完成</summary>
    public bool ReturnIsCompleted { get; set; }
    public string Title { get; set; }
    public string Remark { get; set; }
    public List<FileDescriptor> Images { get; set; } = new();
    public Guid? OperatorId { get; set; }
    public string OperatorName { get; set; }
    /// <summary>
    /// Nullable on the input, while StoreFormDto.OperationTime is not.
    /// </summary>
    public DateTime? OperationTime { get; set; }
    public Guid? OrganizationUnitId { get; set; }
    public string OrganizationUnitDisplay { get; set; }
    public bool IsDraft { get; set; }
}

public class StoreFormUpdateDto : StoreFormCreateDto
{
}

public class StoreFormItemCreateDto
{
    /// <summary>
    /// Nullable, so a create payload can leave it out while an update payload can name an existing
    /// item.
    /// </summary>
    public Guid? Id { get; set; }
    public Guid ProductId { get; set; }
    /// <summary>归还的出库单明细</summary>
    public Guid? StoreFormItemId { get; set; }
    public bool IsReturned { get; set; }
    public bool? IsMustReturned { get; set; }
    public decimal Num { get; set; }
    public string Remark { get; set; }
    public DateTime? ProductionDate { get; set; }
    public Guid? ProductSkuId { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public decimal? NumBefore { get; set; }
    /// <summary>
    /// Each item has its own image list, which starts empty.
    /// </summary>
    public List<FileDescriptor> Images { get; set; } = new();
    public string AssetCodes { get; set; }
    /// <summary>
    /// Children has no initializer, so a leaf item has null rather than an empty list.
    /// </summary>
    public List<StoreFormItemCreateDto> Children { get; set; }
}

public class GetStoreFormsInput : PagedAndSortedResultRequestDto
{
    public string FilterText { get; set; }
    public string Batch { get; set; }
    public Guid? RequestFormId { get; set; }
    /// <summary>
    /// No initializer, so an omitted list stays null.
    /// </summary>
    public List<StoreFormType> FormTypes { get; set; }
    public Guid? OperatorId { get; set; }
    public DateTime? OperationTimeMin { get; set; }
    public DateTime? OperationTimeMax { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? OrganizationUnitId { get; set; }
    /// <summary>1 需归还未归还，2 需归还已归还，3 借料未归还，4 借料已归还</summary>
    public int ReturnState { get; set; }
    public Guid? CreatorId { get; set; }
    public string AssetCodes { get; set; }
    public Guid? DeviceId { get; set; }
    public bool? IsInvalid { get; set; }
}

/// <summary>
/// Not paged; GetByRequestFormAsync returns a ListResultDto of forms. IsDraft binds false when
/// omitted.
/// </summary>
public class GetByRequestFormInput
{
    public Guid? RequestFormId { get; set; }
    public bool IsDraft { get; set; }
    public List<StoreFormType> FormTypes { get; set; }
}

public class GetListStoreFormWithItemInput : PagedAndSortedResultRequestDto
{
    public Guid? ProductId { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? RoomAreaId { get; set; }
    /// <summary>
    /// Optional start and end of an operation-time range; ProductId, RoomId and RoomAreaId are
    /// optional too.
    /// </summary>
    public DateTime? StoreFromOperationBeginTime { get; set; }
    public DateTime? StoreFromOperationEndTime { get; set; }
}

public class ProductStoreDataDto
{
    public Guid ProductId { get; set; }
    public Guid RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public decimal Num { get; set; }
}

/// <summary>
/// Each row pairs one form item with its form's fields, so FormId repeats across a form's items and
/// ItemId identifies the row.
/// </summary>
public class StoreFormWithItemDto
{
    public Guid FormId { get; set; }
    public string Title { get; set; }
    public string Batch { get; set; }
    public StoreFormType FormType { get; set; }
    public bool IsDraft { get; set; }
    public DateTime OperationTime { get; set; }
    public string OperatorName { get; set; }
    public Guid ItemId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? ProductSkuId { get; set; }
    public Guid RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public DateTime? ProductionDate { get; set; }
    public decimal Num { get; set; }
}

/// <summary>
/// ProductStoreDatas has no initializer and is null unless set; the paged rows sit beside it.
/// </summary>
public class StoreFormWithItemOutput
{
    public List<ProductStoreDataDto> ProductStoreDatas { get; set; }
    public PagedResultDto<StoreFormWithItemDto> StoreFormWithItemDto { get; set; }
}

/// <summary>
/// Pages the items of one form, chosen by FormId; there is no sorting field.
/// </summary>
public class StoreFormItemRequestDto : PagedResultRequestDto
{
    public Guid FormId { get; set; }
}

/// <summary>
/// An import row that names its product, room and area by codes instead of ids. Num is a
/// non-nullable decimal, so a missing value binds as 0.
/// </summary>
public class ImportStoreFromItemInput
{
    public string ProductCode { get; set; }
    public string RoomCode { get; set; }
    /// <summary>库位编码或全称</summary>
    public string RoomAreaCode { get; set; }
    public bool? IsMustReturned { get; set; }
    public decimal Num { get; set; }
    public string Remark { get; set; }
    public DateTime? ProductionDate { get; set; }
}

public class ImportStoreFromItemResultDto
{
    /// <summary>
    /// Expression-bodied, so every read builds a new instance; errors added to one result do not
    /// reach the next.
    /// </summary>
    public static ImportStoreFromItemResultDto Success => new();

    /// <summary>
    /// Starts true with an empty error list; among these members only AddError makes it false, and
    /// only the setter can make it true again.
    /// </summary>
    public bool Successed { get; set; } = true;
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// Sets Successed to false and appends the message, so two calls leave false with both errors
    /// in call order.
    /// </summary>
    public void AddError(string error)
    {
        Successed = false;
        Errors.Add(error);
    }
}

/// <summary>
/// ProductId is required; both ends of the time range are optional.
/// </summary>
public class StoreFormByProductExcelDownloadInput
{
    public Guid ProductId { get; set; }
    public DateTime? OperateBeginTime { get; set; }
    public DateTime? OperateEndTime { get; set; }
}

/// <summary>
/// BeforeNum, AfterNum and DiffValue are separate properties; no member here derives one from the
/// others.
/// </summary>
public class StoreFormProductSnapshootDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public Guid StoreFormId { get; set; }
    public Guid StoreFormItemId { get; set; }
    public decimal BeforeNum { get; set; }
    public decimal AfterNum { get; set; }
    public decimal DiffValue { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Pairs a store form with one product snapshot.
/// </summary>
public class StoreFormWithProductSnapshootDto
{
    public StoreFormDto Form { get; set; }
    public StoreFormProductSnapshootDto ProductSnapshoot { get; set; }
}
