/*
 * Line of a request form: the part, source stock and target place, and quantity. MoveAsync reads
 * ProductSkuId as the source, ToRoomId or ToShelfId as the target and Num as the amount.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.RequestForms;

public class RequestFormItem : Entity<Guid>, ISoftDelete
{
    /// <summary>
    /// Soft delete: a deleted item stays in the table with this flag set.
    /// </summary>
    public bool IsDeleted { get; set; }
    public Guid RequestFormId { get; protected set; }
    /// <summary>
    /// Changed only through SetParentId.
    /// </summary>
    public Guid? ParentId { get; protected set; }
    public Guid ProductId { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? ProductSkuId { get; set; }
    public Guid? ToRoomId { get; set; }
    public Guid? ToShelfId { get; set; }
    public decimal Num { get; set; }
    public decimal? Price { get; set; }
    public string? Remark { get; set; }
    public string? AssetCodes { get; set; }
    /// <summary>
    /// Nullable so an item can leave the choice open.
    /// </summary>
    public bool? IsMustReturned { get; set; }

    protected RequestFormItem()
    {
    }

    public RequestFormItem(Guid id, Guid productId, Guid requestFormId, Guid? roomId, Guid? productSkuId, Guid? toRoomId,
        Guid? toShelfId, decimal num, decimal? price, string remark, string assetCodes) : base(id)
    {
        ProductId = productId;
        RequestFormId = requestFormId;
        RoomId = roomId;
        ProductSkuId = productSkuId;
        ToRoomId = toRoomId;
        ToShelfId = toShelfId;
        Num = num;
        Price = price;
        Remark = remark;
        AssetCodes = assetCodes;
    }

    public void SetParentId(Guid? parentId)
    {
        ParentId = parentId;
    }
}
