using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.StoreBoxes.Dtos;

public class StoreBoxDto : AuditedEntityDto<Guid>
{
    public string Code { get; set; } = null!;
    public string? Description { get; set; }
    public decimal? Length { get; set; }
    public decimal? Width { get; set; }
    public decimal? Height { get; set; }
    public Guid? StoreRoomAreaId { get; set; }

    /// <summary>
    /// 建议存放的备件 ids
    /// </summary>
    public List<Guid> Suggests { get; set; } = new();
}

public class CreateUpdateStoreBoxDto
{
    /// <summary>
    /// 编码; on create an empty code takes the next code of the settings
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// replaces the prefix of the settings for the next code
    /// </summary>
    public string? CodePrefix { get; set; }

    public string? Description { get; set; }
    public decimal? Length { get; set; }
    public decimal? Width { get; set; }
    public decimal? Height { get; set; }
    public List<Guid> Suggests { get; set; } = new();
}

public class StoreBoxGetListInput : PagedAndSortedResultRequestDto
{
    /// <summary>
    /// matches code or description
    /// </summary>
    public string? Filter { get; set; }
}

public class StoreBoxLinkToStoreAreaDto
{
    public Guid StoreBoxId { get; set; }
    public Guid StoreAreaId { get; set; }
}
