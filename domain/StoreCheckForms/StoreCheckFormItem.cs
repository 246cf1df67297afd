using System;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.StoreCheckForms;

/// <summary>
/// One counted line of a check form: a SKU (product at a location) with its number before the
/// count and the counted number. Lines found during the count have no SKU; a line may have child
/// lines (ParentId).
/// </summary>
public class StoreCheckFormItem : Entity<Guid>
{
    public virtual Guid FormId { get; set; }

    public virtual Guid? ParentId { get; protected set; }

    public virtual Guid ProductId { get; set; }

    public virtual Product? Product { get; protected set; }

    public virtual Guid? SkuId { get; set; }

    public virtual Guid RoomId { get; set; }

    public virtual StoreRoom? Room { get; protected set; }

    public virtual Guid? ShelfId { get; set; }

    public virtual StoreRoomArea? RoomArea { get; protected set; }

    public virtual DateTime? ProductionDate { get; set; }

    public virtual decimal BeforeNum { get; set; }

    public virtual decimal? NewNum { get; set; }

    /// <summary>
    /// A line that is counted itself (all lines of this module are).
    /// </summary>
    public virtual bool IsEndNode { get; set; } = true;

    public virtual int Sort { get; set; }

    public virtual string? Remark { get; set; }

    public virtual Guid? UserId { get; set; }

    public virtual string? UserName { get; set; }

    public virtual DateTime? CheckTime { get; set; }

    public StoreCheckFormItem()
    {
    }

    public StoreCheckFormItem(Guid id, Guid formId, Guid productId, Guid? skuId, Guid roomId, Guid? shelfId,
        DateTime? productionDate, decimal beforeNum, int sort) : base(id)
    {
        FormId = formId;
        ProductId = productId;
        SkuId = skuId;
        RoomId = roomId;
        ShelfId = shelfId;
        ProductionDate = productionDate;
        BeforeNum = beforeNum;
        Sort = sort;
    }

    public virtual void SetParentId(Guid? parentId)
    {
        ParentId = parentId;
    }

    /// <summary>
    /// 盘盈 (more than before), 盘亏 (less), 正常 (equal) or 未盘点 (not counted yet).
    /// </summary>
    public virtual string GetCheckResult()
    {
        if (!NewNum.HasValue) return "未盘点";
        if (NewNum.Value > BeforeNum) return "盘盈";
        return NewNum.Value < BeforeNum ? "盘亏" : "正常";
    }
}
