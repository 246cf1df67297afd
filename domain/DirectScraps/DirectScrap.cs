/*
 * Holds a scrap request as an aggregate: a title, the requesting organization unit, an optional
 * return form, a workflow status and an item list that starts empty. The public constructor takes
 * only the id; every other field is set through public setters.
 */
using Jalrinix.SparePartManagement.Workflows;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.DirectScraps;

/// <summary>
/// 报废申请
/// </summary>
public class DirectScrap : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual string Title { get; set; }

    /// <summary>申请部门</summary>
    public virtual Guid? RequestOrganizationUnitId { get; set; }

    /// <summary>报废的物品所在的归还单</summary>
    public virtual Guid? ReturnInStoreFormId { get; set; }

    public virtual FlowStatus FlowStatus { get; set; }

    public virtual ICollection<DirectScrapItem> Items { get; set; } = new List<DirectScrapItem>();

    protected DirectScrap()
    {
    }

    public DirectScrap(Guid id) : base(id)
    {
    }
}
