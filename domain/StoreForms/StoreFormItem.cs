/*
 * One line of a form: the product, the SKU, room and shelf the stock moves through, the quantity,
 * and for out items how much has been returned.
 */
using System;
using Jalrinix.SparePartManagement.Products;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.StoreForms;

/// <summary>
/// 出入库单明细
/// </summary>
public class StoreFormItem : Entity<Guid>
{
    public Guid FormId { get; set; }
    public Guid? ParentId { get; protected set; }
    public Guid ProductId { get; set; }
    public Guid? ProductSkuId { get; set; }
    public Guid StoreRoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public DateTime? ProductionDate { get; set; }
    public decimal Num { get; set; }
    public decimal? NumBefore { get; set; }
    public string? Remark { get; set; }
    public bool? IsMustReturned { get; set; }
    public bool IsReturned { get; set; }
    public decimal ReturnedCount { get; protected set; }
    /// <summary>归还单明细所归还的出库单明细</summary>
    public Guid? StoreFormItemId { get; set; }
    public string? AssetCodes { get; set; }

    public Product Product { get; set; }

    protected StoreFormItem()
    {
    }

    public StoreFormItem(Guid id) : base(id)
    {
    }

    public void SetParentId(Guid? parentId)
    {
        ParentId = parentId;
    }

    /// <summary>
    /// 累加归还数量
    /// </summary>
    public void SetReturnedCount(decimal num)
    {
        // Adds to the running total. A negative num subtracts, as CancelAsync does when a return
        // form is cancelled.
        ReturnedCount += num;
    }

    public void CheckIsReturned()
    {
        // Example: with Num 5, returns of 3 and then 2 give true. Cancelling the return of 2 drops
        // the count to 3, and the flag goes back to false.
        IsReturned = ReturnedCount >= Num;
    }
}
