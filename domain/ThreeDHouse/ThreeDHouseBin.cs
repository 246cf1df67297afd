/*
 * Leaf of the area tree, linked to its group by GroupId. No is the full code that ReplaceNo
 * rewrites; Code is only the position inside the group and is left alone by renumbering.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

/// <summary>
/// 库位：保存到库房时成为库房的库位(编码 = No)
/// </summary>
public class ThreeDHouseBin : Entity<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual Guid GroupId { get; set; }

    /// <summary>库位编码</summary>
    public virtual string No { get; set; }

    /// <summary>在层组内的位置代码</summary>
    public virtual string? Code { get; set; }

    public virtual string? Name { get; set; }

    public ThreeDHouseBin()
    {
    }

    public ThreeDHouseBin(Guid id) : base(id)
    {
    }
}
