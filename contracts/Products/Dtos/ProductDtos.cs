/*
 * Defines the product data shapes used by the product service. ProductDto is the read form, and
 * ProductEditDto holds the editable fields. The create, update and batch-create DTOs extend it
 * with a code, an optional id, nested children or a parent code, so products form a parent-child
 * tree. The rest are filters, paged and download inputs, stock and form queries, a batch result,
 * and small inputs for QR codes, minimum stock and child lookups.
 */
using System;
using System.Collections.Generic;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Units;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.Products.Dtos;

public class ProductDto : FullAuditedEntityDto<Guid>
{
    public Guid? ParentId { get; set; }
    /// <summary>
    /// A plain stored int; nothing here derives it from any list of children.
    /// </summary>
    public int ChildCount { get; set; }
    public string ProductCode { get; set; }
    public string Name { get; set; }
    public string? Specification { get; set; }
    public Guid? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public Guid? ProductFactoryId { get; set; }
    public string? ProductFactoryName { get; set; }
    public Guid? ProductCategoryId { get; set; }
    /// <summary>
    /// The unit id as text; see <see cref="UnitDto"/>.
    /// </summary>
    public string? Unit { get; set; }
    public UnitDto? UnitDto { get; set; }
    public decimal? Price { get; set; }
    public decimal? SingleLimit { get; set; }
    public int? Warranty { get; set; }
    public WarrantyType? WarrantyType { get; set; }
    public bool? IsMustReturned { get; set; }
    public bool IsSupportScanning { get; set; }
    public decimal? MinStock { get; set; }
    public decimal? MaxStock { get; set; }
    public decimal? MinStockOfUnit { get; set; }
    public string? Remark { get; set; }
    public string? Images { get; set; }
    public string? ExtraValues { get; set; }
    /// <summary>
    /// Filled only where asked for (ProductMapHelper).
    /// </summary>
    public List<ProductSkuDto>? Skus { get; set; }
}

public class ProductEditDto
{
    public Guid? ParentId { get; set; }
    public string Name { get; set; }
    public string? Specification { get; set; }
    public Guid? SupplierId { get; set; }
    public Guid? ProductFactoryId { get; set; }
    public Guid? ProductCategoryId { get; set; }
    /// <summary>
    /// The unit id.
    /// </summary>
    public Guid Unit { get; set; }
    /// <summary>
    /// The organization unit the product belongs to.
    /// </summary>
    public Guid? UnitId { get; set; }
    public decimal? Price { get; set; }
    public decimal? SingleLimit { get; set; }
    public int? Warranty { get; set; }
    public WarrantyType? WarrantyType { get; set; }
    public bool? IsMustReturned { get; set; }
    /// <summary>
    /// Non-nullable, unlike IsMustReturned, so it is false when not sent.
    /// </summary>
    public bool IsSupportScanning { get; set; }
    public decimal? MinStock { get; set; }
    public decimal? MaxStock { get; set; }
    public decimal? MinStockOfUnit { get; set; }
    public string? Remark { get; set; }
    public string? Images { get; set; }
    public string? ExtraValues { get; set; }
}

public class ProductCreateDto : ProductEditDto
{
    /// <summary>
    /// Generated when blank.
    /// </summary>
    public string? ProductCode { get; set; }
    /// <summary>
    /// Children are themselves create DTOs, so a tree of any depth can be sent in one input; the
    /// list starts empty, so a product without children needs no value here.
    /// </summary>
    public List<ProductCreateDto> Children { get; set; } = new();
}

public class ProductUpdateDto : ProductEditDto
{
    /// <summary>
    /// Set for an existing child; a child without it is created.
    /// </summary>
    public Guid? Id { get; set; }
    /// <summary>
    /// Mirrors the create tree, but each child may carry an Id, so one update can mix existing and
    /// new children at any depth.
    /// </summary>
    public List<ProductUpdateDto> Children { get; set; } = new();
}

/// <summary>
/// Links to a parent by ParentCode rather than ParentId, and its ProductCode is non-nullable,
/// unlike the optional code on ProductCreateDto.
/// </summary>
public class ProductCreateBatchItemDto : ProductEditDto
{
    public string ProductCode { get; set; }
    public string? ParentCode { get; set; }
}

public class ProductCreateBatchDto
{
    public List<ProductCreateBatchItemDto> Products { get; set; } = new();
}

public class ProductCreateBatchResultDto
{
    /// <summary>
    /// Errors by Excel row number.
    /// </summary>
    public Dictionary<int, string> Errors { get; set; }

    /// <summary>
    /// Starts with an empty dictionary, so Errors is never null after this constructor.
    /// </summary>
    public ProductCreateBatchResultDto()
    {
        Errors = new Dictionary<int, string>();
    }

    /// <summary>
    /// Stores the caller's dictionary itself without copying it, so later changes to that
    /// dictionary show up in the result.
    /// </summary>
    public ProductCreateBatchResultDto(Dictionary<int, string> errors)
    {
        Errors = errors;
    }
}

public class ProductFilterDto : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public string? Name { get; set; }
    public string? Specification { get; set; }
    public decimal? SingleLimitMin { get; set; }
    public decimal? SingleLimitMax { get; set; }
    public int? WarrantyMin { get; set; }
    public int? WarrantyMax { get; set; }
    public WarrantyType? WarrantyType { get; set; }
    public bool? IsMustReturned { get; set; }
    public bool? IsSupportScanning { get; set; }
    public string? ProductCode { get; set; }
    public Guid? SupplierId { get; set; }
    public Guid? ProductCategoryId { get; set; }
    public Guid? ProductFactoryId { get; set; }
    public List<Guid>? Ids { get; set; }
    /// <summary>
    /// Only products with stock (in the room / location when given).
    /// </summary>
    public bool? IgnoreEmptyStock { get; set; }
}

/// <summary>
/// Adds room, room-area and expiry filters to the shared product filter.
/// </summary>
public class GetProductsInput : ProductFilterDto
{
    public Guid? RoomId { get; set; }
    public Guid? RoomAreaId { get; set; }
    public bool? IsExpired { get; set; }
    public bool? IsCloseExpired { get; set; }
}

/// <summary>
/// IncludeStocks and IncludeStoreFromCount are plain bools and default to false; the time bounds
/// are nullable.
/// </summary>
public class GetListWithDetailsInput : ProductFilterDto
{
    public bool IncludeStocks { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? RoomAreaId { get; set; }
    public bool IncludeStoreFromCount { get; set; }
    public DateTime? StoreFromOperationBeginTime { get; set; }
    public DateTime? StoreFromOperationEndTime { get; set; }
}

public class ProductExcelDownloadDto : ProductFilterDto
{
    public string DownloadToken { get; set; }
}

public class GetListWithFormsRequestDto : ProductFilterDto
{
    /// <summary>
    /// Begin and End are non-nullable here, while GetProductFormsRequestDto makes its range
    /// optional.
    /// </summary>
    public DateTime Begin { get; set; }
    public DateTime End { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? RoomAreaId { get; set; }
    public bool WithDetails { get; set; }
}

/// <summary>
/// Inherits every list-with-forms filter, including WithDetails, and adds only the token.
/// </summary>
public class DownloadListWithFormsDto : GetListWithFormsRequestDto
{
    public string DownloadToken { get; set; }
}

public class GetProductFormsRequestDto : PagedAndSortedResultRequestDto
{
    public Guid ProductId { get; set; }
    public DateTime? Begin { get; set; }
    public DateTime? End { get; set; }
    public Guid? RoomId { get; set; }
}

public class GetProductStockInRoomsInput
{
    public Guid ProductId { get; set; }
    /// <summary>
    /// Nullable, so the room list can be left out entirely.
    /// </summary>
    public List<Guid>? RoomIds { get; set; }
}

public class GetChildrenProductStockInRoomAreaInput
{
    public Guid ParentProductId { get; set; }
    /// <summary>
    /// The area is optional, while the parent product id is required.
    /// </summary>
    public Guid? RoomAreaId { get; set; }
}

public class GetChildrenProductDto
{
    public Guid ParentId { get; set; }
}

public class CheckProductIsMustReturnedOutputDto
{
    public bool IsMustReturned { get; set; }

    /// <summary>
    /// Leaves IsMustReturned at false; the other constructor sets it directly.
    /// </summary>
    public CheckProductIsMustReturnedOutputDto()
    {
    }

    public CheckProductIsMustReturnedOutputDto(bool isMustReturned)
    {
        IsMustReturned = isMustReturned;
    }
}

public class AddQrCodesInput
{
    public Guid ProductId { get; set; }
    public List<string> QrCodes { get; set; } = new();
}

/// <summary>
/// Has exactly the shape of AddQrCodesInput; a separate type keeps the add and remove calls' inputs
/// distinct.
/// </summary>
public class RemoveQrCodesInput : AddQrCodesInput
{
}

public class UpdateMinStockDto
{
    public Guid ProductId { get; set; }
    /// <summary>
    /// Nullable, so a request can carry no amount at all.
    /// </summary>
    public decimal? MinStockAmount { get; set; }
}
