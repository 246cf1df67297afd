/*
 * Records a link from one document to another: each side has a string id and a
 * BusinessLinkBusinessType, each side an optional batch, and the source a title. All properties
 * have protected setters, so outside the class a link is fixed once the public constructor has
 * filled it; the parameterless constructor is protected. Creation audit fields come from the base
 * class.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.BusinessLinking;

/// <summary>
/// 单据之间的业务关联
/// </summary>
public class BusinessLink : CreationAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public string? SourceId { get; protected set; }
    public BusinessLinkBusinessType SourceType { get; protected set; }
    public string? TargetId { get; protected set; }
    public BusinessLinkBusinessType TargetType { get; protected set; }
    public string? SourceBatch { get; protected set; }
    public string? SourceTitle { get; protected set; }
    public string? TargetBatch { get; protected set; }

    protected BusinessLink()
    {
    }

    /// <summary>
    /// The id is supplied by the caller; BusinessLinkManager passes a new GUID and falls back to
    /// the current tenant when no tenant is given.
    /// </summary>
    public BusinessLink(Guid id, string sourceId, BusinessLinkBusinessType sourceType, string targetId, BusinessLinkBusinessType targetType,
        string sourceBatch, string sourceTitle, string targetBatch, Guid? tenantId) : base(id)
    {
        SourceId = sourceId;
        SourceType = sourceType;
        TargetId = targetId;
        TargetType = targetType;
        SourceBatch = sourceBatch;
        SourceTitle = sourceTitle;
        TargetBatch = targetBatch;
        TenantId = tenantId;
    }
}
