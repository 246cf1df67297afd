/*
 * Base of the module's app services. It sets the localization resource and the mapper context,
 * resolves the lock and snapshot helper lazily, and offers helpers to assign ids and tenant ids,
 * run work under a distributed lock and add audit-log entries.
 */
using Jalrinix.AuditLog.Core;
using Jalrinix.SparePartManagement.Localization;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement;

/// <summary>
/// The base of the module's application services.
/// </summary>
public abstract class SparePartManagementAppService : ApplicationService
{
    /// <summary>
    /// Resolved on first use through the lazy provider, so a service that never locks never
    /// resolves it.
    /// </summary>
    protected IAbpDistributedLock DistributedLock => LazyServiceProvider.LazyGetRequiredService<IAbpDistributedLock>();

    protected SnapShotFromProductHelper SnapShotFromProductHelper => LazyServiceProvider.LazyGetRequiredService<SnapShotFromProductHelper>();

    protected SparePartManagementAppService()
    {
        LocalizationResource = typeof(SparePartManagementResource);
        // Object mapping in derived services uses the maps registered for the application module's
        // context.
        ObjectMapperContext = typeof(SparePartManagementApplicationModule);
    }

    /// <summary>
    /// Deletes the entities of the given ids; services that support it override this.
    /// </summary>
    public virtual Task DeleteBatchAsync(DeleteBatchDto input)
    {
        throw new NotSupportedException();
    }

    protected void TryToSetId<TEntity>(TEntity entity, Guid? id = null) where TEntity : IEntity<Guid>
    {
        // Only an entity whose Id is still Guid.Empty gets one: the given id, or else a new one
        // from GuidGenerator. Passing true honours the DisableIdGeneration attribute.
        EntityHelper.TrySetId(entity, () => id ?? GuidGenerator.Create(), true);
    }

    protected void TryToSetTenantId<TEntity>(TEntity entity) where TEntity : IEntity
    {
        if (entity is IMultiTenant multiTenant)
        {
            // The entity gets the current tenant's id, which is null when no tenant is active.
            ObjectHelper.TrySetProperty(multiTenant, x => x.TenantId, () => CurrentTenant.Id);
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> while holding the distributed lock <paramref name="lockName"/>.
    /// </summary>
    protected async Task<T> TryRunInLockAsync<T>(Func<Task<T>> action, string? lockName = null)
    {
        // Without a name, every call from the same service class shares one lock.
        lockName ??= GetType().FullName;
        // The lock is awaited for up to 30 seconds. Disposing the handle releases it once the
        // action finishes or throws.
        await using var handle = await DistributedLock.TryAcquireAsync(lockName, TimeSpan.FromSeconds(30));
        if (handle == null)
        {
            throw new UserFriendlyException("The operation is busy, please try again later.");
        }

        return await action();
    }

    protected Task AddAuditLogInfoAsync(string title, string businessType, string businessId, string content)
    {
        return LazyServiceProvider.LazyGetRequiredService<IAuditLogInfoManager>()
            .AddAsync(title, businessType, businessId, content);
    }
}
