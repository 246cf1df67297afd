// Stand-in for Volo.Abp.Autofac's property injection (not served): services whose classes have public settable properties of
// registered service types (LazyServiceProvider, Logger, ...) are created by a factory that sets those properties, as Autofac does.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Autofac;

public static class AbpPropertyInjection
{
    /// <summary>Replaces every registration by implementation type that has injectable properties with such a factory (same lifetime).</summary>
    public static void Apply(IServiceCollection services)
    {
        var serviceTypes = services.Where(d => !d.IsKeyedService).Select(d => d.ServiceType).ToHashSet();
        for (var i = 0; i < services.Count; i++)
        {
            var descriptor = services[i];
            if (descriptor.IsKeyedService || descriptor.ImplementationType is not { IsGenericTypeDefinition: false } type) continue;
            if (type.Namespace?.StartsWith("Microsoft.") == true || type.Namespace?.StartsWith("System.") == true) continue;
            if (type.IsDefined(typeof(DisablePropertyInjectionAttribute), true)) continue;
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.SetMethod is { IsPublic: true } && p.GetIndexParameters().Length == 0
                            && !p.IsDefined(typeof(DisablePropertyInjectionAttribute), true)
                            && IsInjectable(p.PropertyType, type, serviceTypes))
                .ToArray();
            if (properties.Length == 0) continue;
            services[i] = ServiceDescriptor.Describe(descriptor.ServiceType, sp => Create(sp, type, properties), descriptor.Lifetime);
        }
    }

    private static bool IsInjectable(Type propertyType, Type implementationType, HashSet<Type> serviceTypes)
    {
        if (propertyType.IsValueType || propertyType == typeof(string) || propertyType == typeof(object) || propertyType == typeof(Type)) return false;
        if (propertyType.IsAssignableFrom(implementationType)) return false;
        return propertyType == typeof(ILogger) || serviceTypes.Contains(propertyType)
               || (propertyType.IsGenericType && serviceTypes.Contains(propertyType.GetGenericTypeDefinition()));
    }

    private static object Create(IServiceProvider serviceProvider, Type type, PropertyInfo[] properties)
    {
        var instance = ActivatorUtilities.CreateInstance(serviceProvider, type);
        foreach (var property in properties)
        {
            var value = property.PropertyType == typeof(ILogger)
                ? serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(type.FullName!)
                : serviceProvider.GetService(property.PropertyType);
            if (value != null) property.SetValue(instance, value);
        }
        return instance;
    }
}
