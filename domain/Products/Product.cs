using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.Products;

/// <summary>
/// 备件; children point at their parent through <see cref="ParentId"/>.
/// </summary>
public class Product : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual Guid? ParentId { get; set; }

    /// <summary>
    /// Number of the product's children, kept by the ProductParentIdChangedEvent handler.
    /// </summary>
    public virtual int ChildCount { get; protected set; }

    public virtual string ProductCode { get; set; }

    /// <summary>
    /// The product number as other modules read it: the product code.
    /// </summary>
    public string No => ProductCode;

    public virtual string Name { get; set; }

    public virtual string? Specification { get; set; }

    public virtual Guid? SupplierId { get; set; }

    public virtual Guid? ProductFactoryId { get; set; }

    public virtual Guid? ProductCategoryId { get; set; }

    /// <summary>
    /// The id of the unit (<see cref="Units.Unit"/>) as text.
    /// </summary>
    public virtual string? Unit { get; set; }

    /// <summary>
    /// The organization unit the product belongs to.
    /// </summary>
    public virtual Guid? UnitId { get; set; }

    public virtual decimal? Price { get; set; }

    /// <summary>
    /// The most one request may take.
    /// </summary>
    public virtual decimal? SingleLimit { get; set; }

    public virtual int? Warranty { get; set; }

    public virtual WarrantyType? WarrantyType { get; set; }

    public virtual bool? IsMustReturned { get; set; }

    public virtual bool IsSupportScanning { get; set; }

    public virtual decimal? MinStock { get; set; }

    public virtual decimal? MaxStock { get; set; }

    public virtual decimal? MinStockOfUnit { get; set; }

    public virtual string? Remark { get; set; }

    public virtual string? Images { get; set; }

    /// <summary>
    /// JSON object of further values (see <see cref="ProductExtraValues"/>).
    /// </summary>
    public virtual string? ExtraValues { get; set; }

    public virtual ICollection<ProductQrCode> QrCodes { get; protected set; } = new List<ProductQrCode>();

    public Product()
    {
    }

    public Product(Guid id) : base(id)
    {
    }

    public virtual void SetChildCount(int childCount)
    {
        ChildCount = childCount;
    }

    public virtual void AddQrCode(ProductQrCode qrCode)
    {
        if (QrCodes.Any(x => x.QrCode == qrCode.QrCode)) return;
        QrCodes.Add(qrCode);
    }

    public virtual void RemoveQrCode(string qrCode)
    {
        QrCodes.RemoveAll(x => x.QrCode == qrCode);
    }

    /// <summary>
    /// The end of the warranty for a part produced on <paramref name="productionDate"/>, or null without a warranty.
    /// </summary>
    public virtual DateTime? GetExpiredTime(DateTime? productionDate)
    {
        if (!productionDate.HasValue || !Warranty.HasValue) return null;
        return WarrantyType switch
        {
            Products.WarrantyType.年 => productionDate.Value.AddYears(Warranty.Value),
            Products.WarrantyType.月 => productionDate.Value.AddMonths(Warranty.Value),
            _ => productionDate.Value.AddDays(Warranty.Value)
        };
    }
}
