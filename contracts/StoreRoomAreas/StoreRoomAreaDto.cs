/*
 * Carries one area of a store room to clients: its own id, the id of its room, a required code and
 * optional number and name texts.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.StoreRoomAreas;

public class StoreRoomAreaDto : EntityDto<Guid>
{
    public Guid RoomId { get; set; }

    public string Code { get; set; }

    public string? No { get; set; }

    public string? Name { get; set; }

    public string? AreaName { get; set; }

    public string? FullName { get; set; }
}
