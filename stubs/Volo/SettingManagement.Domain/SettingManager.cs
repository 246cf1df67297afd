// Stand-in for Volo.Abp.SettingManagement.Domain (not served): ISettingManager reading and writing tenant ("T") and global ("G") values
// of the in-memory setting store (kept for the application's lifetime, not in the database); reads fall back tenant → global → default.
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;

namespace Volo.Abp.SettingManagement;

public interface ISettingManager
{
    Task<string?> GetOrNullAsync(string name, string providerName, string? providerKey, bool fallback = true);
    Task SetAsync(string name, string? value, string providerName, string? providerKey, bool forceToSet = false);
}

public class SettingManager(ISettingDefinitionManager definitionManager, InMemorySettingStore store) : ISettingManager, ITransientDependency
{
    public const string Tenant = "T";
    public const string Global = "G";

    public async Task<string?> GetOrNullAsync(string name, string providerName, string? providerKey, bool fallback = true)
    {
        var definition = await definitionManager.GetAsync(name);
        var value = store.Get(name, providerName, providerKey);
        if (value != null || !fallback) return value;
        return providerName == Tenant ? store.Get(name, Global, null) ?? definition.DefaultValue : definition.DefaultValue;
    }

    public async Task SetAsync(string name, string? value, string providerName, string? providerKey, bool forceToSet = false)
    {
        await definitionManager.GetAsync(name);
        if (!forceToSet)
        {
            // A value equal to the one inherited from the lower levels is not stored.
            var inherited = providerName == Tenant ? await GetOrNullAsync(name, Global, null) : (await definitionManager.GetAsync(name)).DefaultValue;
            if (value == inherited) value = null;
        }
        store.Set(name, providerName, providerKey, value);
    }
}

public static class SettingManagerExtensions
{
    private static ICurrentTenant CurrentTenant => Volo.Abp.MultiTenancy.CurrentTenant.Instance ?? throw new AbpException("ICurrentTenant is not created yet.");

    public static Task<string?> GetOrNullForCurrentTenantAsync(this ISettingManager settingManager, string name, bool fallback = true)
        => settingManager.GetOrNullAsync(name, SettingManager.Tenant, CurrentTenant.Id?.ToString(), fallback);

    public static Task SetForCurrentTenantAsync(this ISettingManager settingManager, string name, string? value, bool forceToSet = false)
        => settingManager.SetAsync(name, value, SettingManager.Tenant, CurrentTenant.Id?.ToString(), forceToSet);

    public static Task<string?> GetOrNullForTenantAsync(this ISettingManager settingManager, string name, Guid tenantId, bool fallback = true)
        => settingManager.GetOrNullAsync(name, SettingManager.Tenant, tenantId.ToString(), fallback);

    public static Task SetForTenantAsync(this ISettingManager settingManager, Guid tenantId, string name, string? value, bool forceToSet = false)
        => settingManager.SetAsync(name, value, SettingManager.Tenant, tenantId.ToString(), forceToSet);

    public static Task<string?> GetOrNullGlobalAsync(this ISettingManager settingManager, string name, bool fallback = true)
        => settingManager.GetOrNullAsync(name, SettingManager.Global, null, fallback);

    public static Task SetGlobalAsync(this ISettingManager settingManager, string name, string? value)
        => settingManager.SetAsync(name, value, SettingManager.Global, null);
}
