/*
 * QR code attached to a product; Product.AddQrCode keeps the codes of one product distinct.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.Products;

public class ProductQrCode : Entity<Guid>
{
    public virtual Guid ProductId { get; protected set; }

    public virtual string QrCode { get; protected set; }

    protected ProductQrCode()
    {
    }

    public ProductQrCode(Guid id, Guid productId, string qrCode) : base(id)
    {
        ProductId = productId;
        QrCode = qrCode;
    }
}
