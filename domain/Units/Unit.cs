using System;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.Units;

/// <summary>
/// 计量单位; a child unit holds <see cref="Rate"/> of itself per one parent unit.
/// </summary>
public class Unit : Entity<Guid>
{
    public virtual string UnitName { get; set; }

    public string DisplayName => UnitName;

    public virtual string? Remark { get; set; }

    public virtual float? Rate { get; set; }

    public virtual Guid? ParentUnitId { get; set; }

    public Unit()
    {
    }
}
