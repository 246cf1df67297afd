/*
 * Link from a box to a part suggested for it, keyed by box and product.
 */
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.StoreBoxes;

/// <summary>
/// 存储箱建议存放的备件
/// </summary>
public class StoreBoxSuggest : Entity
{
    public virtual Guid StoreBoxId { get; protected set; }

    public virtual Guid ProductId { get; protected set; }

    protected StoreBoxSuggest()
    {
    }

    public StoreBoxSuggest(Guid storeBoxId, Guid productId)
    {
        StoreBoxId = storeBoxId;
        ProductId = productId;
    }

    /// <summary>
    /// Composite key, so one part is suggested at most once per box.
    /// </summary>
    public override object[] GetKeys()
    {
        return new object[] { StoreBoxId, ProductId };
    }
}
