// Stand-in for Volo.Abp.Localization (not served): resources registered in AbpLocalizationOptions with JSON texts embedded in the
// resource type's assembly ({"culture":"en","texts":{...}}); IStringLocalizer answers the key when a text is missing.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace Volo.Abp.Localization;

[AttributeUsage(AttributeTargets.Class)]
public class LocalizationResourceNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;

    public static string GetName(Type resourceType)
        => ((LocalizationResourceNameAttribute?)GetCustomAttribute(resourceType, typeof(LocalizationResourceNameAttribute)))?.Name ?? resourceType.FullName!;
}

public class LocalizationResource(Type resourceType, string? defaultCultureName)
{
    public Type ResourceType { get; } = resourceType;
    public string ResourceName { get; } = LocalizationResourceNameAttribute.GetName(resourceType);
    public string? DefaultCultureName { get; set; } = defaultCultureName;
    public List<string> VirtualJsonPaths { get; } = new();

    public LocalizationResource AddVirtualJson(string virtualPath)
    {
        VirtualJsonPaths.Add(virtualPath);
        return this;
    }
}

public class LocalizationResourceDictionary : Dictionary<Type, LocalizationResource>
{
    public LocalizationResource Add<TResource>(string? defaultCultureName = null)
    {
        var resource = new LocalizationResource(typeof(TResource), defaultCultureName);
        this[typeof(TResource)] = resource;
        return resource;
    }
}

public class AbpLocalizationOptions
{
    public LocalizationResourceDictionary Resources { get; } = new();
    public Type? DefaultResourceType { get; set; }
}

public class AbpStringLocalizerFactory(IOptions<AbpLocalizationOptions> options) : IStringLocalizerFactory
{
    private readonly ConcurrentDictionary<Type, JsonStringLocalizer> _localizers = new();

    public IStringLocalizer Create(Type resourceSource)
    {
        var resource = options.Value.Resources.GetValueOrDefault(resourceSource);
        // A type that is not registered gets the default resource here; ABP's factory hands such a
        // type to the inner ASP.NET Core factory instead.
        return resource == null ? CreateDefault() : _localizers.GetOrAdd(resourceSource, _ => new JsonStringLocalizer(resource));
    }

    public IStringLocalizer Create(string baseName, string location)
    {
        var resource = options.Value.Resources.Values.FirstOrDefault(r => r.ResourceName == baseName);
        return resource == null ? CreateDefault() : Create(resource.ResourceType);
    }

    public IStringLocalizer CreateDefault()
    {
        var defaultType = options.Value.DefaultResourceType;
        return defaultType != null && options.Value.Resources.ContainsKey(defaultType)
            ? Create(defaultType)
            : new JsonStringLocalizer(new LocalizationResource(typeof(object), null));
    }
}

public class JsonStringLocalizer : IStringLocalizer
{
    private readonly LocalizationResource _resource;
    private readonly Dictionary<string, Dictionary<string, string>> _textsByCulture = new(StringComparer.OrdinalIgnoreCase);

    public JsonStringLocalizer(LocalizationResource resource)
    {
        _resource = resource;
        var assembly = resource.ResourceType.Assembly;
        foreach (var path in resource.VirtualJsonPaths)
        {
            var namePart = path.Trim('/').Replace('/', '.');
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.Contains(namePart) && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
            {
                using var stream = assembly.GetManifestResourceStream(name)!;
                using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                var culture = document.RootElement.GetProperty("culture").GetString() ?? "";
                if (!_textsByCulture.TryGetValue(culture, out var texts)) _textsByCulture[culture] = texts = new();
                foreach (var text in document.RootElement.GetProperty("texts").EnumerateObject())
                {
                    texts[text.Name] = text.Value.GetString() ?? "";
                }
            }
        }
    }

    private string? Find(string name)
    {
        for (var culture = CultureInfo.CurrentUICulture; ; culture = culture.Parent)
        {
            if (_textsByCulture.TryGetValue(culture.Name, out var texts) && texts.TryGetValue(name, out var value)) return value;
            if (culture.Equals(CultureInfo.InvariantCulture)) break;
        }
        if (_resource.DefaultCultureName != null && _textsByCulture.TryGetValue(_resource.DefaultCultureName, out var defaults) && defaults.TryGetValue(name, out var text)) return text;
        // This last step takes the text from any culture that has it; ABP returns the key when
        // neither the culture chain nor the default culture has the text.
        return _textsByCulture.Values.Select(t => t.GetValueOrDefault(name)).FirstOrDefault(v => v != null);
    }

    public LocalizedString this[string name]
    {
        get
        {
            var value = Find(name);
            return new LocalizedString(name, value ?? name, value == null, _resource.ResourceName);
        }
    }

    public LocalizedString this[string name, params object[] arguments]
    {
        get
        {
            var value = Find(name);
            return new LocalizedString(name, string.Format(CultureInfo.CurrentCulture, value ?? name, arguments), value == null, _resource.ResourceName);
        }
    }

    /// <summary>
    /// includeParentCultures is ignored and the keys of every culture are listed; ABP lists only
    /// the current culture's texts, and adds parent cultures only when asked.
    /// </summary>
    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        => _textsByCulture.Values.SelectMany(t => t.Keys).Distinct().Select(k => this[k]);
}
