/*
 * Carries a store room to clients: a required code and name, an optional number, a factory id and
 * an optional organization unit id.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.StoreRooms;

public class StoreRoomDto : EntityDto<Guid>
{
    public string Code { get; set; }

    public string? No { get; set; }

    public string Name { get; set; }

    public Guid FactoryId { get; set; }

    public Guid? OrganizationUnitId { get; set; }
}
