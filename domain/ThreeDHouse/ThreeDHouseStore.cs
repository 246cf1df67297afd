/*
 * Top level under an area: a shelf linked by AreaId. It owns its groups, which are deleted with
 * it, and its No is rewritten along with the rest of the tree when the area code changes.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

/// <summary>
/// 货架
/// </summary>
public class ThreeDHouseStore : Entity<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual Guid AreaId { get; set; }

    public virtual string No { get; set; }

    public virtual string? Name { get; set; }

    public virtual ICollection<ThreeDHouseGroup> Groups { get; set; } = new List<ThreeDHouseGroup>();

    public ThreeDHouseStore()
    {
    }

    public ThreeDHouseStore(Guid id) : base(id)
    {
    }
}
