// Stand-in for Volo.Abp.DistributedLocking.Abstractions (not served): IAbpDistributedLock as an in-process keyed lock.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Modularity;
using Volo.Abp.Threading;

namespace Volo.Abp.DistributedLocking;

[DependsOn(typeof(AbpDddDomainModule))]
public class AbpDistributedLockingAbstractionsModule : AbpModule { }

public interface IAbpDistributedLockHandle : IAsyncDisposable { }

public interface IAbpDistributedLock
{
    /// <returns>The handle that releases the lock, or null when it was not acquired within the timeout.</returns>
    Task<IAbpDistributedLockHandle?> TryAcquireAsync(string name, TimeSpan timeout = default, CancellationToken cancellationToken = default);
}

public class LocalAbpDistributedLock : IAbpDistributedLock, ISingletonDependency
{
    public async Task<IAbpDistributedLockHandle?> TryAcquireAsync(string name, TimeSpan timeout = default, CancellationToken cancellationToken = default)
    {
        var releaser = await KeyedLock.TryLockAsync(name, timeout, cancellationToken);
        return releaser == null ? null : new Handle(releaser);
    }

    private class Handle(IDisposable releaser) : IAbpDistributedLockHandle
    {
        public ValueTask DisposeAsync()
        {
            releaser.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
