// Stand-in for Volo.Abp.Json.Abstractions / Json.SystemTextJson (not served): IJsonSerializer over System.Text.Json.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Json;

public interface IJsonSerializer
{
    string Serialize(object? obj, bool camelCase = true, bool indented = false);
    T Deserialize<T>(string jsonString, bool camelCase = true);
    object? Deserialize(Type type, string jsonString, bool camelCase = true);
}

public class AbpSystemTextJsonSerializer : IJsonSerializer, ITransientDependency
{
    public static JsonSerializerOptions CreateOptions(bool camelCase = true, bool indented = false) => new()
    {
        PropertyNamingPolicy = camelCase ? JsonNamingPolicy.CamelCase : null,
        PropertyNameCaseInsensitive = true,
        WriteIndented = indented,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    public string Serialize(object? obj, bool camelCase = true, bool indented = false)
        => System.Text.Json.JsonSerializer.Serialize(obj, CreateOptions(camelCase, indented));

    public T Deserialize<T>(string jsonString, bool camelCase = true)
        => System.Text.Json.JsonSerializer.Deserialize<T>(jsonString, CreateOptions(camelCase))!;

    public object? Deserialize(Type type, string jsonString, bool camelCase = true)
        => System.Text.Json.JsonSerializer.Deserialize(jsonString, type, CreateOptions(camelCase));
}
