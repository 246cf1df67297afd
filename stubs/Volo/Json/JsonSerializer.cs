// Stand-in for Volo.Abp.Json.Abstractions / Json.SystemTextJson (not served): IJsonSerializer over System.Text.Json.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Json;

public interface IJsonSerializer
{
    string Serialize(object? obj, bool camelCase = true, bool indented = false);
}

public class AbpSystemTextJsonSerializer : IJsonSerializer, ITransientDependency
{
    /// <summary>
    /// These options are fixed here; ABP's serializer uses its configured JSON options.
    /// </summary>
    public string Serialize(object? obj, bool camelCase = true, bool indented = false)
        => System.Text.Json.JsonSerializer.Serialize(obj, new JsonSerializerOptions
        {
            PropertyNamingPolicy = camelCase ? JsonNamingPolicy.CamelCase : null,
            WriteIndented = indented,
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
}
