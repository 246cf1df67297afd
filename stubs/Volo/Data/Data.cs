// Stand-in for Volo.Abp.Data + Volo.Abp.ObjectExtending (not served): data filters switchable per async flow, extra properties.
using System.Collections.Concurrent;
using System.Text.Json;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Data;

/// <summary>
/// Unlike ABP's IDataFilter, this one has no Enable&lt;TFilter&gt;() method.
/// </summary>
public interface IDataFilter
{
    IDisposable Disable<TFilter>() where TFilter : class;
    bool IsEnabled<TFilter>() where TFilter : class;
}

/// <summary>Every filter is enabled unless disabled in the current async flow.</summary>
public class DataFilter : IDataFilter, ISingletonDependency
{
    private static readonly ConcurrentDictionary<Type, AsyncLocal<bool?>> States = new();

    public IDisposable Disable<TFilter>() where TFilter : class => Set(typeof(TFilter), false);
    /// <summary>
    /// A filter never set in this flow reads as enabled here, whereas ABP first takes its default
    /// from AbpDataFilterOptions.DefaultStates.
    /// </summary>
    public bool IsEnabled<TFilter>() where TFilter : class => States.GetOrAdd(typeof(TFilter), _ => new()).Value ?? true;

    private static IDisposable Set(Type filterType, bool enabled)
    {
        var state = States.GetOrAdd(filterType, _ => new());
        var previous = state.Value;
        state.Value = enabled;
        return new DisposeAction(() => state.Value = previous);
    }
}

public class ExtraPropertyDictionary : Dictionary<string, object?>
{
    /// <summary>Reads the JSON object text that EF Core stores (numbers, strings, booleans, null).</summary>
    public static ExtraPropertyDictionary FromJson(string? json)
    {
        var result = new ExtraPropertyDictionary();
        if (string.IsNullOrWhiteSpace(json)) return result;
        foreach (var p in JsonDocument.Parse(json).RootElement.EnumerateObject())
        {
            result[p.Name] = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString(),
                JsonValueKind.Number => p.Value.TryGetInt64(out var l) ? l : p.Value.GetDecimal(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => p.Value.GetRawText()
            };
        }
        return result;
    }

    public string ToJson() => JsonSerializer.Serialize<Dictionary<string, object?>>(this);
}

public interface IHasExtraProperties
{
    ExtraPropertyDictionary ExtraProperties { get; }
}

public class AbpDbConcurrencyException(string message, Exception innerException) : AbpException(message, innerException);
