// Stand-in for Volo.Abp.SettingManagement.Domain (not served): ISettingManager reading and writing tenant ("T") values
// of the in-memory setting store (kept for the application's lifetime, not in the database); reads fall back to the default.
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

    public async Task<string?> GetOrNullAsync(string name, string providerName, string? providerKey, bool fallback = true)
    {
        var definition = await definitionManager.GetAsync(name);
        var value = store.Get(name, providerName, providerKey);
        return value != null || !fallback ? value : definition.DefaultValue;
    }

    public async Task SetAsync(string name, string? value, string providerName, string? providerKey, bool forceToSet = false)
    {
        var definition = await definitionManager.GetAsync(name);
        // A value equal to the default is not stored.
        if (!forceToSet && value == definition.DefaultValue) value = null;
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
}
