/*
 * Tenant-scoped, fully audited manufacturer aggregate; FactoryName is its only non-nullable field,
 * and its public setters let ProductFactoryManager edit it in place.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ProductFactories;

/// <summary>
/// 生产厂家
/// </summary>
public class ProductFactory : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual string FactoryName { get; set; }

    public virtual string? FactoryCode { get; set; }

    public virtual string? Address { get; set; }

    public virtual string? Contacts { get; set; }

    public virtual string? Tel { get; set; }

    /// <summary>
    /// Parameterless constructor for the ORM to materialize rows.
    /// </summary>
    protected ProductFactory()
    {
    }

    public ProductFactory(Guid id, string factoryName, string? factoryCode, string? address, string? contacts, string? tel)
        : base(id)
    {
        FactoryName = factoryName;
        FactoryCode = factoryCode;
        Address = address;
        Contacts = contacts;
        Tel = tel;
    }
}
