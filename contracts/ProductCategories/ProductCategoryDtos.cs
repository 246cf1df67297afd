/*
 * Defines the category data shapes. ProductCategoryDto is the full-audited read form and can hold
 * a tree through ParentId and a Children list of its own type. The update DTO carries the editable
 * fields, and the create DTO adds Type, so the update DTO has no Type field. The other classes
 * cover list filters, a download input and Excel row, unpaged list options, and a flat paged row
 * with stock figures.
 */
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.ProductCategories;

public class ProductCategoryDto : FullAuditedEntityDto<Guid>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public string? TypeCode { get; set; }
    public string? FileIds { get; set; }
    public Guid? ParentId { get; set; }
    public string? Remark { get; set; }
    public bool? IsMustReturned { get; set; }
    public ProductCategoryEnum Type { get; set; }
    public string? DangerousCharacter { get; set; }
    public string? PackingMaterial { get; set; }
    /// <summary>
    /// Initialized to an empty list, so a new instance never has null Children; a category with no
    /// children has an empty list.
    /// </summary>
    public List<ProductCategoryDto> Children { get; set; } = new();
}

public class GetProductCategoriesInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool? IsMustReturned { get; set; }
}

public class ProductCategoryUpdateDto
{
    public string Name { get; set; }
    public string? Description { get; set; }
    public string? FileIds { get; set; }
    public Guid? ParentId { get; set; }
    public string? Remark { get; set; }
    public bool? IsMustReturned { get; set; }
}

/// <summary>
/// Inherits all update fields and adds only Type.
/// </summary>
public class ProductCategoryCreateDto : ProductCategoryUpdateDto
{
    public ProductCategoryEnum Type { get; set; }
}

/// <summary>
/// Inherits every list filter, so the download accepts the same criteria; DownloadToken has no
/// initializer.
/// </summary>
public class ProductCategoryExcelDownloadDto : GetProductCategoriesInput
{
    public string DownloadToken { get; set; }
}

/// <summary>A row of the category sheet.</summary>
public class ProductCategoryExcelDto
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public string? Remark { get; set; }
    public bool? IsMustReturned { get; set; }
}

public class GetAllProductCategoriesInput
{
    public bool? LoadChildren { get; set; }
    /// <summary>
    /// Plain bool, so Recursive is false unless sent, while LoadChildren is nullable and can be
    /// left unset.
    /// </summary>
    public bool Recursive { get; set; }
}

public class GetListWithStockRequestDto : PagedAndSortedResultRequestDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool? IsMustReturned { get; set; }
}

/// <summary>
/// Flat row: children are not nested here. ChildCount carries only their number, and CurrentStock
/// holds a decimal stock figure.
/// </summary>
public class ProductCategoryWithStockDto : EntityDto<Guid>
{
    public string Name { get; set; }
    public string? Description { get; set; }
    public Guid? ParentId { get; set; }
    public bool? IsMustReturned { get; set; }
    public decimal CurrentStock { get; set; }
    public int ChildCount { get; set; }
}
