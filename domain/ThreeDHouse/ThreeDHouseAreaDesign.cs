/*
 * A tenant-scoped, audited record that holds a scene design as raw JSON text for the store room in
 * RoomId, with an optional name. Nothing here parses the JSON.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

/// <summary>
/// 库房的3D场景设计(JSON)，每个库房一条
/// </summary>
public class ThreeDHouseAreaDesign : AuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual Guid RoomId { get; set; }

    public virtual string? Name { get; set; }

    public virtual string? Json { get; set; }

    public ThreeDHouseAreaDesign()
    {
    }

    public ThreeDHouseAreaDesign(Guid id) : base(id)
    {
    }
}
