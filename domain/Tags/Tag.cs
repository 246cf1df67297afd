/*
 * Tag aggregate: a tenant-scoped, fully audited name with a usage count. Callers set the count
 * directly; nothing here increments it.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.Tags;

/// <summary>
/// 标签
/// </summary>
public class Tag : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    /// <summary>
    /// 使用次数
    /// </summary>
    public virtual int UsageCount { get; set; }

    public virtual string Name { get; set; }

    /// <summary>
    /// Parameterless constructor for the ORM.
    /// </summary>
    protected Tag()
    {
    }

    public Tag(Guid id, int usageCount, string name)
        : base(id)
    {
        UsageCount = usageCount;
        Name = name;
    }
}
