// Stand-in for Volo.Abp.Settings (not served): setting definitions from every SettingDefinitionProvider and the in-memory value store.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Settings;

public class SettingDefinition(string name, string? defaultValue = null)
{
    public string Name { get; } = name;
    /// <summary>
    /// Only the name and default value are kept; ABP's definition also has a display name,
    /// description, client visibility, allowed providers, inheritance and encryption.
    /// </summary>
    public string? DefaultValue { get; set; } = defaultValue;
}

public interface ISettingDefinitionContext
{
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

    void ISettingDefinitionContext.Add(params SettingDefinition[] definitions)
    {
        foreach (var definition in definitions) _building[definition.Name] = definition;
    }

    public Task<SettingDefinition> GetAsync(string name)
        => Task.FromResult(Definitions.GetValueOrDefault(name) ?? throw new AbpException("Undefined setting: " + name));
}

/// <summary>Setting values by provider ("T" = tenant) and provider key; kept in memory for the application's lifetime.</summary>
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
