/*
 * Data shapes for scrap requests built on return store forms. They cover a create or update input,
 * the request as read back, a per-item row, a paged item query, the store-form filter and view,
 * and a flat export row. The item row type is nested in three places: the input's Items, the
 * request's Items and each store-form item's ScrapItems. A field added to it therefore appears in
 * create input, request output and the store-form view alike.
 */
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.Workflows;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.DirectScraps;

/// <summary>
/// Used for both create and update. Besides its items, it holds a request-level return form and
/// requesting organization unit, and both are optional.
/// </summary>
public class DirectScrapsCreateOrUpdateDto
{
    public string Title { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public Guid? ReturnInStoreFormId { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new instance read before any item is added yields zero items
    /// rather than null.
    /// </summary>
    public List<DirectScrapsCreateItemEntityDto> Items { get; set; } = new();
}

/// <summary>
/// The read side of a request. It adds the creator, the organization unit's display name and the
/// workflow status to the input fields, and keeps its items in the same row type as the input.
/// </summary>
public class DirectScrapsDto : EntityDto<Guid>
{
    public string Title { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid? CreatorId { get; set; }
    public string? CreatorName { get; set; }
    public Guid? ReturnInStoreFormId { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string? RequestOrganizationUnitDisplayName { get; set; }
    public FlowStatus FlowStatus { get; set; }
    public List<DirectScrapsCreateItemEntityDto> Items { get; set; } = new();
}

/// <summary>An item of a scrap request: the input of Create and the row of the item lists.</summary>
public class DirectScrapsCreateItemEntityDto
{
    public Guid ProductSkuId { get; set; }
    public decimal Num { get; set; }
    public decimal? Money { get; set; }
    public string? Remark { get; set; }
    /// <summary>归还单; when empty the request's one is taken.</summary>
    public Guid? ReturnInStoreFormId { get; set; }
    public int Index { get; set; }
    public decimal ProductSkuNum { get; set; }
    public string? ProductImageUrl { get; set; }
    public string? ProductName { get; set; }
    public string? ProductNo { get; set; }
    public FlowStatus FlowStatus { get; set; }
    public Guid RoomId { get; set; }
    public Guid ShelfId { get; set; }
    public string? RoomNo { get; set; }
    public string? ShelfNo { get; set; }
    public string? RoomName { get; set; }
    public string? ShelfName { get; set; }
    public string? ReturnInStoreFormTitle { get; set; }
    public Guid? CreatorId { get; set; }
    public string? CreatorName { get; set; }
    public DateTime CreationTime { get; set; }
}

public class DirectScrapPageRequest : PagedResultRequestDto
{
    /// <summary>The request whose items are listed.</summary>
    public Guid Id { get; set; }
    public Guid? CreateUserId { get; set; }
}

/// <summary>
/// The filters of the store-form list; <see cref="GetStoreFormsInput.IsInvalid"/> is not used (invalid forms are left out).
/// </summary>
public class ScrapGetStoreFormsInput : GetStoreFormsInput
{
}

/// <summary>A return form with what can still be scrapped of each item.</summary>
public class ScrapStoreFormDto : CreationAuditedEntityDto<Guid>
{
    public string? Title { get; set; }
    public string? Batch { get; set; }
    public string? CreatorName { get; set; }
    public List<ScrapStoreFormItemDto> Items { get; set; } = new();
}

public class ScrapStoreFormItemDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public Guid? ProductSkuId { get; set; }
    /// <summary>
    /// Num, ScrapedCount, CurrentStock and CanScrapNum are separate plain values. Nothing in this
    /// type computes one from another, so whatever fills it has to keep them consistent.
    /// </summary>
    public decimal Num { get; set; }
    public string? Remark { get; set; }
    public ProductSkuDto? ProductSku { get; set; }
    public List<DirectScrapsCreateItemEntityDto> ScrapItems { get; set; } = new();
    /// <summary>已报废数量(审核通过的)</summary>
    public decimal ScrapedCount { get; set; }
    public decimal CurrentStock { get; set; }
    public decimal CanScrapNum { get; set; }
}

/// <summary>A row of the exported item sheet.</summary>
public class ExportData
{
    /// <summary>
    /// A string rather than FlowStatus, so a status value has to be turned into text when export
    /// rows are built.
    /// </summary>
    public string AuditStatus { get; set; }
    public decimal? Fee { get; set; }
    public string? Reason { get; set; }
    public string? Name { get; set; }
    public string Position { get; set; }
    public decimal Num { get; set; }
    public string? StartUserName { get; set; }
    public DateTime StartTime { get; set; }
    /// <summary>
    /// A single nullable string, so several related orders can only be given as one joined text.
    /// </summary>
    public string? RelatedOrders { get; set; }
}
