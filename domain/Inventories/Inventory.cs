using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.Inventories;

/// <summary>
/// One line of the inventory ledger: a stock movement of a product written by a stock posting.
/// </summary>
public class Inventory : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    public virtual Guid ProductId { get; protected set; }

    public virtual Guid? ProductSkuId { get; protected set; }

    public virtual Guid? RoomId { get; protected set; }

    public virtual Guid? ShelfId { get; protected set; }

    /// <summary>
    /// The store form whose posting wrote this line.
    /// </summary>
    public virtual Guid? StoreFormId { get; protected set; }

    public virtual InventoryOperateType OperateType { get; protected set; }

    /// <summary>
    /// The quantity moved (always positive; the direction is <see cref="OperateType"/>).
    /// </summary>
    public virtual decimal Num { get; protected set; }

    /// <summary>
    /// The stock of the SKU before and after the movement.
    /// </summary>
    public virtual decimal BeforeNum { get; protected set; }

    public virtual decimal AfterNum { get; protected set; }

    /// <summary>
    /// The batch (form number) of the posting.
    /// </summary>
    public virtual string? Batch { get; protected set; }

    /// <summary>
    /// Whether the movement is booked (false for a reversal of a cancelled form).
    /// </summary>
    public virtual bool IsAccounOf { get; protected set; }

    public virtual Guid? OperatorId { get; protected set; }

    public virtual string? OperatorName { get; protected set; }

    public virtual DateTime OperationTime { get; protected set; }

    public virtual string? Remark { get; protected set; }

    protected Inventory()
    {
    }

    public Inventory(Guid id, Guid productId, Guid? productSkuId, Guid? roomId, Guid? shelfId, Guid? storeFormId,
        InventoryOperateType operateType, decimal num, decimal beforeNum, decimal afterNum, string? batch,
        bool isAccounOf, Guid? operatorId, string? operatorName, DateTime operationTime, string? remark = null,
        Guid? tenantId = null) : base(id)
    {
        ProductId = productId;
        ProductSkuId = productSkuId;
        RoomId = roomId;
        ShelfId = shelfId;
        StoreFormId = storeFormId;
        OperateType = operateType;
        Num = num;
        BeforeNum = beforeNum;
        AfterNum = afterNum;
        Batch = batch;
        IsAccounOf = isAccounOf;
        OperatorId = operatorId;
        OperatorName = operatorName;
        OperationTime = operationTime;
        Remark = remark;
        TenantId = tenantId;
    }
}
