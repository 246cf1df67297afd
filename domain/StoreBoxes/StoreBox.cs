/*
 * Storage box with a unique code, size, location and suggested parts. Code and location change
 * only through setters.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.StoreBoxes;

/// <summary>
/// 存储箱
/// </summary>
public class StoreBox : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    /// <summary>
    /// 编码, unique
    /// </summary>
    public virtual string Code { get; private set; }

    public virtual string? Description { get; set; }

    public virtual decimal? Length { get; set; }

    public virtual decimal? Width { get; set; }

    public virtual decimal? Height { get; set; }

    /// <summary>
    /// 所在库位
    /// </summary>
    public virtual Guid? StoreRoomAreaId { get; private set; }

    /// <summary>
    /// 建议存放的备件
    /// </summary>
    public virtual ICollection<StoreBoxSuggest> Suggests { get; protected set; } = new List<StoreBoxSuggest>();

    protected StoreBox()
    {
    }

    public StoreBox(Guid id, string code)
        : base(id)
    {
        Code = code;
    }

    /// <summary>
    /// Sets the code without checking that it is unique.
    /// </summary>
    public void SetCode(string code)
    {
        Code = code;
    }

    public void SetStoreRoomAreaId(Guid storeRoomAreaId)
    {
        StoreRoomAreaId = storeRoomAreaId;
    }

    /// <summary>
    /// A part already suggested is ignored, matching the StoreBoxSuggest key of box plus product.
    /// </summary>
    public void AddSuggest(Guid productId)
    {
        if (Suggests.Any(x => x.ProductId == productId))
        {
            return;
        }

        Suggests.Add(new StoreBoxSuggest(Id, productId));
    }
}
