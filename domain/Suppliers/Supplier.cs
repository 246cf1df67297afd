/*
 * Supplier aggregate: a tenant-scoped, fully audited record holding a supplier's name, code,
 * address, contacts and telephone. Every field is publicly settable, and only the name is
 * non-nullable.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.Suppliers;

/// <summary>
/// 供应商
/// </summary>
public class Supplier : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual string SupplierName { get; set; }

    public virtual string? SupplierCode { get; set; }

    public virtual string? SupplierAddress { get; set; }

    public virtual string? Contacts { get; set; }

    public virtual string? Tel { get; set; }

    /// <summary>
    /// Parameterless constructor for the ORM when it materialises rows; it leaves SupplierName
    /// unset.
    /// </summary>
    protected Supplier()
    {
    }

    /// <summary>
    /// TenantId is not set here; SupplierManager.CreateAsync fills it from the current tenant.
    /// </summary>
    public Supplier(Guid id, string supplierName, string? supplierCode, string? supplierAddress, string? contacts, string? tel)
        : base(id)
    {
        SupplierName = supplierName;
        SupplierCode = supplierCode;
        SupplierAddress = supplierAddress;
        Contacts = contacts;
        Tel = tel;
    }
}
