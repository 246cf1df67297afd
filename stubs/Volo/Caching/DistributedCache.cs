// Stand-in for Volo.Abp.Caching (not served): typed IDistributedCache over Microsoft's IDistributedCache (memory), items stored as JSON,
// keys prefixed with the cache name and the current tenant.
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.Domain;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Caching;

[DependsOn(typeof(AbpDddDomainModule))]
public class AbpCachingModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddDistributedMemoryCache();
        context.Services.TryAddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
        context.Services.TryAddSingleton(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));
    }
}

public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
{
    Task<TCacheItem?> GetAsync(TCacheKey key, CancellationToken token = default);
    Task<TCacheItem?> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions>? optionsFactory = null, CancellationToken token = default);
    Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null, CancellationToken token = default);
    Task RefreshAsync(TCacheKey key, CancellationToken token = default);
}

public interface IDistributedCache<TCacheItem> : IDistributedCache<TCacheItem, string> where TCacheItem : class { }

public class DistributedCache<TCacheItem, TCacheKey>(IDistributedCache cache, ICurrentTenant currentTenant) : IDistributedCache<TCacheItem, TCacheKey>
    where TCacheItem : class
{
    /// <summary>
    /// The name always comes from the type name here, whereas ABP takes it from a [CacheName]
    /// attribute on the item type when there is one.
    /// </summary>
    private static readonly string CacheName = typeof(TCacheItem).FullName!.RemovePostFix("CacheItem");
    private static readonly SemaphoreSlim FactoryLock = new(1, 1);

    public static DistributedCacheEntryOptions DefaultOptions => new() { SlidingExpiration = TimeSpan.FromMinutes(20) };

    protected virtual string NormalizeKey(TCacheKey key)
        => (currentTenant.Id.HasValue ? $"t:{currentTenant.Id},c:{CacheName},k:" : $"c:{CacheName},k:") + key;

    /// <summary>
    /// Errors of the underlying cache propagate here, while ABP by default logs them and returns
    /// null.
    /// </summary>
    public async Task<TCacheItem?> GetAsync(TCacheKey key, CancellationToken token = default)
    {
        var bytes = await cache.GetAsync(NormalizeKey(key), token);
        return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
    }

    public async Task<TCacheItem?> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions>? optionsFactory = null, CancellationToken token = default)
    {
        var value = await GetAsync(key, token);
        if (value != null) return value;
        await FactoryLock.WaitAsync(token);
        try
        {
            value = await GetAsync(key, token);
            if (value != null) return value;
            value = await factory();
            await SetAsync(key, value, optionsFactory?.Invoke(), token);
            return value;
        }
        finally
        {
            FactoryLock.Release();
        }
    }

    public Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null, CancellationToken token = default)
        => cache.SetAsync(NormalizeKey(key), JsonSerializer.SerializeToUtf8Bytes(value), options ?? DefaultOptions, token);

    public Task RefreshAsync(TCacheKey key, CancellationToken token = default) => cache.RefreshAsync(NormalizeKey(key), token);
}

public class DistributedCache<TCacheItem>(IDistributedCache cache, ICurrentTenant currentTenant)
    : DistributedCache<TCacheItem, string>(cache, currentTenant), IDistributedCache<TCacheItem> where TCacheItem : class;
