/*
 * Defines the product-factory shapes: the full-audited DTO and a create DTO with FactoryName
 * marked required. The update DTO inherits the create DTO unchanged. A filter input has a
 * free-text field plus one field per column, a download input adds a token, and an Excel row holds
 * the exported columns.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.ProductFactories;

public class ProductFactoryDto : FullAuditedEntityDto<Guid>
{
    /// <summary>
    /// The null! initializer only silences nullable warnings; it assigns no real value, so the
    /// property is null until set.
    /// </summary>
    public string FactoryName { get; set; } = null!;
    public string? FactoryCode { get; set; }
    public string? Address { get; set; }
    public string? Contacts { get; set; }
    public string? Tel { get; set; }
}

public class ProductFactoryCreateDto
{
    /// <summary>
    /// By default, RequiredAttribute fails validation for null and for empty or whitespace-only
    /// strings.
    /// </summary>
    [Required]
    public string FactoryName { get; set; } = null!;
    public string? FactoryCode { get; set; }
    public string? Address { get; set; }
    public string? Contacts { get; set; }
    public string? Tel { get; set; }
}

/// <summary>
/// Adds nothing, so an update carries exactly the create fields, including the required
/// FactoryName.
/// </summary>
public class ProductFactoryUpdateDto : ProductFactoryCreateDto
{
}

public class GetProductFactoriesInput : PagedAndSortedResultRequestDto
{
    /// <summary>
    /// FilterText sits beside the per-column filters, so both a general text filter and column
    /// filters can be sent together.
    /// </summary>
    public string? FilterText { get; set; }
    public string? FactoryName { get; set; }
    public string? FactoryCode { get; set; }
    public string? Address { get; set; }
    public string? Contacts { get; set; }
    public string? Tel { get; set; }
}

public class ProductFactoryExcelDownloadDto : GetProductFactoriesInput
{
    /// <summary>
    /// Marked null! like FactoryName, so it has no value until the caller supplies one.
    /// </summary>
    public string DownloadToken { get; set; } = null!;
}

/// <summary>
/// A row of the product factories sheet.
/// </summary>
public class ProductFactoryExcelDto
{
    public string FactoryName { get; set; } = null!;
    public string? FactoryCode { get; set; }
    public string? Address { get; set; }
    public string? Contacts { get; set; }
    public string? Tel { get; set; }
}
