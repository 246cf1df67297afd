/*
 * Running total of a product's stock that changes only through ChangeQuantity. It starts at zero,
 * and ChangeQuantity adds a signed diff without any bounds check, so 5 plus -8 leaves -3.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ProductStocks;

/// <summary>
/// The total stock of a product over all rooms.
/// </summary>
public class ProductStock : AuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    public virtual Guid ProductId { get; protected set; }

    public virtual decimal TotalQuantity { get; protected set; }

    protected ProductStock()
    {
    }

    public ProductStock(Guid id, Guid productId, Guid? tenantId) : base(id)
    {
        ProductId = productId;
        TenantId = tenantId;
    }

    public virtual void ChangeQuantity(decimal diff)
    {
        TotalQuantity += diff;
    }
}
