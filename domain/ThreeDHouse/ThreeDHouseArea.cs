/*
 * Area aggregate of the 3D storehouse. It owns object styles and a three-level tree of stores,
 * groups and bins, and each node carries its own No. StoreRoomId links the area to a store room.
 * ReplaceNo keeps every node's code prefixed by the area's No after that No changes: the caller
 * sets the new No first, then passes the previous code, and each node of the tree is rewritten in
 * place.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

/// <summary>
/// 3D库房区域：货架(Store)→层组(Group)→库位(Bin)
/// </summary>
public class ThreeDHouseArea : AuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    /// <summary>区域编码，货架、层组、库位的编码以它开头</summary>
    public virtual string No { get; set; }

    public virtual string? Name { get; set; }

    /// <summary>对应的库房</summary>
    public virtual Guid? StoreRoomId { get; set; }

    public virtual ICollection<ThreeDHouseAreaStyle> AreaStyles { get; set; } = new List<ThreeDHouseAreaStyle>();

    public virtual ICollection<ThreeDHouseStore> Stores { get; set; } = new List<ThreeDHouseStore>();

    public ThreeDHouseArea()
    {
    }

    public ThreeDHouseArea(Guid id) : base(id)
    {
    }

    /// <summary>
    /// Renumbers the stores, groups and bins: a leading <paramref name="oldNo"/> becomes <see cref="No"/>,
    /// a number without it gets <see cref="No"/> put in front.
    /// </summary>
    public virtual void ReplaceNo(string? oldNo)
    {
        foreach (var store in Stores)
        {
            store.No = ReplaceNo(oldNo, store.No);
            foreach (var group in store.Groups)
            {
                group.No = ReplaceNo(oldNo, group.No);
                foreach (var bin in group.Bins)
                {
                    bin.No = ReplaceNo(oldNo, bin.No);
                }
            }
        }
    }

    private string ReplaceNo(string? oldNo, string? no)
    {
        no ??= string.Empty;
        // Example with No "A2" and oldNo "A1": "A1-03" becomes "A2-03", "X-03" becomes "A2X-03",
        // and a null No becomes "A2". A null or empty oldNo always prepends the area's No.
        return !string.IsNullOrEmpty(oldNo) && no.StartsWith(oldNo) ? No + no.Substring(oldNo.Length) : No + no;
    }
}
