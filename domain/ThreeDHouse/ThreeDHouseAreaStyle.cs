/*
 * Child entity of an area, linked by AreaId, holding a JSON style for one named object. It is not
 * audited, and the model deletes it together with its area.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

/// <summary>
/// 区域悬浮按钮：区域中一个对象的样式
/// </summary>
public class ThreeDHouseAreaStyle : Entity<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual Guid AreaId { get; set; }

    /// <summary>对象名称，区域内唯一</summary>
    public virtual string ObjectName { get; set; }

    /// <summary>样式(JSON)</summary>
    public virtual string? Style { get; set; }

    public ThreeDHouseAreaStyle()
    {
    }

    public ThreeDHouseAreaStyle(Guid id) : base(id)
    {
    }
}
