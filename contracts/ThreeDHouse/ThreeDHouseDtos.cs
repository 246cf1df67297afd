/*
 * Defines the 3D warehouse model as a tree: an area holds styles and stores, a store holds groups,
 * a group holds bins. The read DTOs carry their own id and a non-nullable parent id. The
 * create-or-update DTOs nest the same tree without ids, so a whole area can be sent in one call,
 * and their parent ids are nullable. A design DTO keeps a room's layout as a JSON string, and two
 * small inputs give the number for initializing or copying an area.
 */
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.ThreeDHouse.Dtos;

public class ThreeDHouseAreaDto : AuditedEntityDto<Guid>
{
    public string No { get; set; }
    public string? Name { get; set; }
    public Guid? StoreRoomId { get; set; }
    /// <summary>
    /// Every child list in this file starts as an empty list, so a new DTO can be walked level by
    /// level without null checks.
    /// </summary>
    public List<ThreeDHouseAreaStyleDto> AreaStyles { get; set; } = new();
    public List<ThreeDHouseStoreDto> Stores { get; set; } = new();
}

public class ThreeDHouseAreaStyleDto : EntityDto<Guid>
{
    public Guid AreaId { get; set; }
    public string ObjectName { get; set; }
    public string? Style { get; set; }
}

public class ThreeDHouseStoreDto : EntityDto<Guid>
{
    public Guid AreaId { get; set; }
    public string No { get; set; }
    public string? Name { get; set; }
    public List<ThreeDHouseGroupDto> Groups { get; set; } = new();
}

public class ThreeDHouseGroupDto : EntityDto<Guid>
{
    public Guid StoreId { get; set; }
    public string No { get; set; }
    public string? Name { get; set; }
    public List<ThreeDHouseBinDto> Bins { get; set; } = new();
}

public class ThreeDHouseBinDto : EntityDto<Guid>
{
    public Guid GroupId { get; set; }
    public string No { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// A design is tied to a room by a non-nullable RoomId, while an area's StoreRoomId is optional.
/// </summary>
public class ThreeDHouseAreaDesignDto : AuditedEntityDto<Guid>
{
    public Guid RoomId { get; set; }
    public string? Name { get; set; }
    public string? Json { get; set; }
}

/// <summary>
/// The area service's update also takes this type, so create and update accept the same fields and
/// the same nested tree.
/// </summary>
public class CreateOrUpdateThreeDHouseAreaDto
{
    public string No { get; set; }
    public string? Name { get; set; }
    public Guid? StoreRoomId { get; set; }
    public List<CreateOrUpdateThreeDHouseAreaStyleDto> AreaStyles { get; set; } = new();
    public List<CreateOrUpdateThreeDHouseStoreDto> Stores { get; set; } = new();
}

/// <summary>The parent's id (AreaId, StoreId, GroupId) is only needed when the child is saved on its own.</summary>
public class CreateOrUpdateThreeDHouseAreaStyleDto
{
    public Guid? AreaId { get; set; }
    public string ObjectName { get; set; }
    public string? Style { get; set; }
}

public class CreateOrUpdateThreeDHouseStoreDto
{
    public Guid? AreaId { get; set; }
    public string No { get; set; }
    public string? Name { get; set; }
    public List<CreateOrUpdateThreeDHouseGroupDto> Groups { get; set; } = new();
}

public class CreateOrUpdateThreeDHouseGroupDto
{
    public Guid? StoreId { get; set; }
    public string No { get; set; }
    public string? Name { get; set; }
    public List<CreateOrUpdateThreeDHouseBinDto> Bins { get; set; } = new();
}

public class CreateOrUpdateThreeDHouseBinDto
{
    public Guid? GroupId { get; set; }
    public string No { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
}

public class CreateOrUpdateThreeDHouseAreaDesignDto
{
    public Guid RoomId { get; set; }
    public string? Name { get; set; }
    public string? Json { get; set; }
}

public class GetThreeDHouseAreasRequestDto : PagedAndSortedResultRequestDto
{
    /// <summary>区域编码包含的文字</summary>
    public string? Filter { get; set; }
}

/// <summary>
/// No is nullable here, but non-nullable on CopyThreeDHouseAreaDto.
/// </summary>
public class ThreeDHouseInitialStoreDto
{
    public string? No { get; set; }
}

public class CopyThreeDHouseAreaDto
{
    public string No { get; set; }
}
