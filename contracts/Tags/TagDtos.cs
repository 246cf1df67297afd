/*
 * Defines the tag shapes: the returned DTO with audit fields, create and identical update inputs
 * with a required name and a usage count, a paged filter by name and usage-count range, the export
 * filter with its token, and the sheet row.
 */
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.Tags;

public class TagDto : FullAuditedEntityDto<Guid>
{
    public int UsageCount { get; set; }
    public string Name { get; set; } = null!;
}

public class TagCreateDto
{
    public int UsageCount { get; set; }
    [Required]
    public string Name { get; set; } = null!;
}

public class TagUpdateDto : TagCreateDto
{
}

public class GetTagsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public string? Name { get; set; }
    public int? UsageCountMin { get; set; }
    public int? UsageCountMax { get; set; }
}

public class TagExcelDownloadDto : GetTagsInput
{
    public string DownloadToken { get; set; } = null!;
}

/// <summary>
/// A row of the tags sheet.
/// </summary>
public class TagExcelDto
{
    public int UsageCount { get; set; }
    public string Name { get; set; } = null!;
}
