/*
 * Middle level of the area tree. A group belongs to a store by StoreId and owns its bins, which
 * the model deletes with it. ThreeDHouseArea.ReplaceNo renumbers its No.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

/// <summary>
/// 货架的层组
/// </summary>
public class ThreeDHouseGroup : Entity<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual Guid StoreId { get; set; }

    public virtual string No { get; set; }

    public virtual string? Name { get; set; }

    public virtual ICollection<ThreeDHouseBin> Bins { get; set; } = new List<ThreeDHouseBin>();

    public ThreeDHouseGroup()
    {
    }

    public ThreeDHouseGroup(Guid id) : base(id)
    {
    }
}
