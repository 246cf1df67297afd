/*
 * Defines the supplier shapes: the returned DTO with audit fields, a create input with a required
 * name, an update input identical to it, a paged and sorted list filter, an export filter that
 * adds a download token, and the flat row of the Excel sheet.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.Suppliers;

public class SupplierDto : FullAuditedEntityDto<Guid>
{
    public string SupplierName { get; set; } = null!;
    public string? SupplierCode { get; set; }
    public string? SupplierAddress { get; set; }
    public string? Contacts { get; set; }
    public string? Tel { get; set; }
}

public class SupplierCreateDto
{
    /// <summary>
    /// DataAnnotations validation rejects a null, empty or whitespace-only name; every other field
    /// may be left out.
    /// </summary>
    [Required]
    public string SupplierName { get; set; } = null!;
    public string? SupplierCode { get; set; }
    public string? SupplierAddress { get; set; }
    public string? Contacts { get; set; }
    public string? Tel { get; set; }
}

/// <summary>
/// Inherits every field and the [Required] rule from SupplierCreateDto.
/// </summary>
public class SupplierUpdateDto : SupplierCreateDto
{
}

public class GetSuppliersInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public string? SupplierName { get; set; }
    public string? SupplierCode { get; set; }
    public string? SupplierAddress { get; set; }
    public string? Contacts { get; set; }
    public string? Tel { get; set; }
}

/// <summary>
/// Takes the same filters as the list, plus the token.
/// </summary>
public class SupplierExcelDownloadDto : GetSuppliersInput
{
    public string DownloadToken { get; set; } = null!;
}

/// <summary>
/// A row of the suppliers sheet.
/// </summary>
public class SupplierExcelDto
{
    public string SupplierName { get; set; } = null!;
    public string? SupplierCode { get; set; }
    public string? SupplierAddress { get; set; }
    public string? Contacts { get; set; }
    public string? Tel { get; set; }
}
