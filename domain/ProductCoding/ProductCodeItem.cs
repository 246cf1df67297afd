/*
 * One printed label: a code string in the ProductCode set named by ProductCodeId, both set by the
 * constructor and with protected setters.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;

namespace Jalrinix.SparePartManagement.ProductCoding;

public class ProductCodeItem : CreationAuditedEntity<Guid>
{
    public virtual Guid ProductCodeId { get; protected set; }

    public virtual string Code { get; protected set; }

    protected ProductCodeItem()
    {
    }

    public ProductCodeItem(Guid id, Guid productCodeId, string code) : base(id)
    {
        ProductCodeId = productCodeId;
        Code = code;
    }
}
