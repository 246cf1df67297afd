using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.StoreRooms;

/// <summary>
/// A store room (库房); its locations are <see cref="StoreRoomAreas.StoreRoomArea"/>.
/// </summary>
public class StoreRoom : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual string Code { get; set; }

    public virtual string? No { get; set; }

    public virtual string Name { get; set; }

    /// <summary>
    /// The factory the room belongs to.
    /// </summary>
    public virtual Guid FactoryId { get; set; }

    /// <summary>
    /// Members of this organization unit may count the room.
    /// </summary>
    public virtual Guid? OrganizationUnitId { get; set; }

    protected StoreRoom()
    {
    }

    public StoreRoom(Guid id, string code, string name, Guid? organizationUnitId = null, Guid? tenantId = null)
        : base(id)
    {
        Code = code;
        No = code;
        Name = name;
        OrganizationUnitId = organizationUnitId;
        TenantId = tenantId;
    }
}
