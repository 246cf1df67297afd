/*
 * Declares creating a link between two documents, where the target batch and the tenant may be
 * left out and default to null.
 */
using System;
using System.Threading.Tasks;

namespace Jalrinix.SparePartManagement.BusinessLinking;

public interface IBusinessLinkManager
{
    Task CreateAsync(string sourceId, BusinessLinkBusinessType sourceType, string targetId, BusinessLinkBusinessType targetType,
        string sourceBatch, string sourceTitle, string targetBatch = null, Guid? tenantId = null);
}
