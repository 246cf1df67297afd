// Stand-in for Volo.Abp.Settings (not served): setting definitions from every SettingDefinitionProvider, and ISettingProvider
// reading the value of the current tenant, else the global value, else the definition's default.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Settings;

public class SettingDefinition(string name, string? defaultValue = null, bool isVisibleToClients = false, bool isInherited = true, bool isEncrypted = false)
{
    public string Name { get; } = name;
    public string? DefaultValue { get; set; } = defaultValue;
    public bool IsVisibleToClients { get; set; } = isVisibleToClients;
    public bool IsInherited { get; set; } = isInherited;
    public bool IsEncrypted { get; set; } = isEncrypted;
}

public interface ISettingDefinitionContext
{
    SettingDefinition? GetOrNull(string name);
    IReadOnlyList<SettingDefinition> GetAll();
    void Add(params SettingDefinition[] definitions);
}

public abstract class SettingDefinitionProvider : ITransientDependency
{
    public abstract void Define(ISettingDefinitionContext context);
}

/// <summary>The provider classes found while the services were registered.</summary>
public class AbpSettingDefinitionProviderTypes
{
    public List<Type> Types { get; } = new();
}

public interface ISettingDefinitionManager
{
    Task<SettingDefinition> GetAsync(string name);
    Task<SettingDefinition?> GetOrNullAsync(string name);
}

public class SettingDefinitionManager(IServiceProvider serviceProvider, AbpSettingDefinitionProviderTypes providerTypes)
    : ISettingDefinitionManager, ISingletonDependency, ISettingDefinitionContext
{
    private Dictionary<string, SettingDefinition>? _definitions;

    private Dictionary<string, SettingDefinition> Definitions
    {
        get
        {
            if (_definitions != null) return _definitions;
            lock (this)
            {
                if (_definitions != null) return _definitions;
                var all = new Dictionary<string, SettingDefinition>();
                _building = all;
                using var scope = serviceProvider.CreateScope();
                foreach (var type in providerTypes.Types)
                {
                    ((SettingDefinitionProvider)(scope.ServiceProvider.GetService(type) ?? ActivatorUtilities.CreateInstance(scope.ServiceProvider, type))).Define(this);
                }
                return _definitions = all;
            }
        }
    }

    private Dictionary<string, SettingDefinition> _building = new();

    SettingDefinition? ISettingDefinitionContext.GetOrNull(string name) => _building.GetValueOrDefault(name);
    IReadOnlyList<SettingDefinition> ISettingDefinitionContext.GetAll() => _building.Values.ToList();
    void ISettingDefinitionContext.Add(params SettingDefinition[] definitions)
    {
        foreach (var definition in definitions) _building[definition.Name] = definition;
    }

    public Task<SettingDefinition> GetAsync(string name)
        => Task.FromResult(Definitions.GetValueOrDefault(name) ?? throw new AbpException("Undefined setting: " + name));

    public Task<SettingDefinition?> GetOrNullAsync(string name) => Task.FromResult(Definitions.GetValueOrDefault(name));
}

/// <summary>Setting values by provider ("T" = tenant, "G" = global) and provider key; kept in memory for the application's lifetime.</summary>
public class InMemorySettingStore : ISingletonDependency
{
    private readonly ConcurrentDictionary<(string Name, string ProviderName, string ProviderKey), string> _values = new();

    public string? Get(string name, string providerName, string? providerKey) => _values.GetValueOrDefault((name, providerName, providerKey ?? ""));

    public void Set(string name, string providerName, string? providerKey, string? value)
    {
        if (value == null) _values.TryRemove((name, providerName, providerKey ?? ""), out _);
        else _values[(name, providerName, providerKey ?? "")] = value;
    }
}

public interface ISettingProvider
{
    Task<string?> GetOrNullAsync(string name);
}

public class SettingProvider(ISettingDefinitionManager definitionManager, InMemorySettingStore store, ICurrentTenant currentTenant) : ISettingProvider, ITransientDependency
{
    public async Task<string?> GetOrNullAsync(string name)
    {
        var definition = await definitionManager.GetAsync(name);
        return store.Get(name, "T", currentTenant.Id?.ToString()) ?? store.Get(name, "G", null) ?? definition.DefaultValue;
    }
}
