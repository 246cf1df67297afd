/*
 * Creates a business link unless one already joins the same source id and target id, then inserts
 * it with an id from GuidGenerator and the current tenant when none is passed.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.BusinessLinking;

public class BusinessLinkManager(IRepository<BusinessLink, Guid> businessLinkRepository) : DomainService, IBusinessLinkManager
{
    public virtual async Task CreateAsync(string sourceId, BusinessLinkBusinessType sourceType, string targetId,
        BusinessLinkBusinessType targetType, string sourceBatch, string sourceTitle, string targetBatch = null, Guid? tenantId = null)
    {
        // The types are not compared: an existing link between the same two ids under other types
        // also counts, and the call returns without inserting.
        if (await businessLinkRepository.AnyAsync(x => x.SourceId == sourceId && x.TargetId == targetId).ConfigureAwait(false))
        {
            return;
        }
        // Example: tenantId null with current tenant T stores T; with no current tenant, the
        // stored tenant is null too.
        await businessLinkRepository.InsertAsync(new BusinessLink(GuidGenerator.Create(), sourceId, sourceType, targetId, targetType,
            sourceBatch, sourceTitle, targetBatch, tenantId ?? CurrentTenant.Id)).ConfigureAwait(false);
    }
}
