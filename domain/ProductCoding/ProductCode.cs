using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ProductCoding;

/// <summary>
/// The labels (codes) printed for a product.
/// </summary>
public class ProductCode : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    public virtual Guid ProductId { get; protected set; }

    /// <summary>
    /// How many labels were made in all.
    /// </summary>
    public virtual int CodeCount { get; protected set; }

    public virtual ICollection<ProductCodeItem> Items { get; protected set; } = new List<ProductCodeItem>();

    protected ProductCode()
    {
    }

    public ProductCode(Guid id, Guid productId, Guid? tenantId) : base(id)
    {
        ProductId = productId;
        TenantId = tenantId;
    }

    public virtual void AddCodeCount(int count)
    {
        CodeCount += count;
    }
}
