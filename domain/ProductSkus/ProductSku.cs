using System;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ProductSkus;

/// <summary>
/// Stock of a product in a room, on a shelf (location), of one production date.
/// </summary>
public class ProductSku : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    public virtual Guid ProductId { get; protected set; }

    public virtual Product Product { get; protected set; }

    public virtual Guid RoomId { get; protected set; }

    public virtual StoreRoom Room { get; protected set; }

    /// <summary>
    /// The location (<see cref="StoreRoomArea"/>) id.
    /// </summary>
    public virtual Guid? ShelfId { get; protected set; }

    public virtual StoreRoomArea? RoomArea { get; protected set; }

    public virtual decimal Num { get; protected set; }

    /// <summary>
    /// Asset codes of the pieces, comma separated.
    /// </summary>
    public virtual string? AssetCodes { get; set; }

    /// <summary>
    /// The specification of the loaded <see cref="Product"/>, as statistics show it.
    /// </summary>
    public string? ProductSpSkuList => Product?.Specification;

    public virtual DateTime? ProductionDate { get; protected set; }

    public virtual DateTime? ExpiredTime { get; protected set; }

    protected ProductSku()
    {
    }

    public ProductSku(Guid id, Guid productId, Guid roomId, Guid? shelfId, DateTime? productionDate, Guid? tenantId) : base(id)
    {
        ProductId = productId;
        RoomId = roomId;
        ShelfId = shelfId;
        ProductionDate = productionDate;
        TenantId = tenantId;
    }

    public virtual void ChangeNum(decimal diff)
    {
        Num += diff;
    }

    /// <summary>
    /// Sets the expiry from the production date and the warranty of the loaded <see cref="Product"/>.
    /// </summary>
    public virtual void SetExpired()
    {
        SetExpired(Product);
    }

    public virtual void SetExpired(Product? product)
    {
        if (product != null)
        {
            ExpiredTime = product.GetExpiredTime(ProductionDate);
        }
    }
}
