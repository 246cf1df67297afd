/*
 * Holds one line of a scrap request: a SKU with its product, room and shelf, an index, the
 * quantity, an optional amount, remark and return form, and the id of the request it belongs to.
 * The public constructor takes only the id, so DirectScrapId and every other field are set through
 * the public setters.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.DirectScraps;

/// <summary>
/// 报废申请明细：一个SKU的报废数量
/// </summary>
public class DirectScrapItem : CreationAuditedEntity<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual Guid DirectScrapId { get; set; }

    public virtual int Index { get; set; }

    public virtual Guid ProductSkuId { get; set; }

    public virtual Guid ProductId { get; set; }

    public virtual Guid RoomId { get; set; }

    /// <summary>库位</summary>
    public virtual Guid ShelfId { get; set; }

    /// <summary>归还单</summary>
    public virtual Guid? StoreFormId { get; set; }

    public virtual decimal Num { get; set; }

    public virtual decimal? Money { get; set; }

    public virtual string? Remark { get; set; }

    /// <summary>Filled at run time, not stored.</summary>
    public virtual string? ReturnInStoreFormTitle { get; set; }

    /// <summary>Filled at run time, not stored.</summary>
    public virtual string? CreatorName { get; set; }

    protected DirectScrapItem()
    {
    }

    public DirectScrapItem(Guid id) : base(id)
    {
    }
}
