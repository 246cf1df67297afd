// Stand-in for Volo.Abp.Ddd.Domain's module (not served): registers the framework stand-ins that conventions don't register
// (open generics, localization, authorization, the lists of event handlers and setting providers) and, after every module's
// ConfigureServices, applies property injection (what Autofac does in the real host).
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Volo.Abp.Authorization;
using Volo.Abp.Autofac;
using Volo.Abp.Data;
using Volo.Abp.EventBus;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;

namespace Volo.Abp.Domain;

public class AbpDddDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        services.AddLocalization();
        services.Replace(ServiceDescriptor.Singleton<IStringLocalizerFactory, AbpStringLocalizerFactory>());
        services.AddAuthorization();
        services.Replace(ServiceDescriptor.Singleton<IAuthorizationPolicyProvider, AbpAuthorizationPolicyProvider>());
    }

    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        // The event handlers and setting definition providers registered by any module (ABP finds them in OnRegistered, which only Autofac runs).
        var types = context.Services.Where(d => !d.IsKeyedService && d.ImplementationType != null).Select(d => d.ImplementationType!).Distinct().ToList();
        var handlers = new AbpEventHandlerTypes();
        handlers.Types.AddRange(types.Where(AbpEventHandlerTypes.IsHandler));
        context.Services.AddSingleton(handlers);
        var settingProviders = new AbpSettingDefinitionProviderTypes();
        settingProviders.Types.AddRange(types.Where(t => typeof(SettingDefinitionProvider).IsAssignableFrom(t)));
        context.Services.AddSingleton(settingProviders);

        AbpPropertyInjection.Apply(context.Services);
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        // Static helpers (EntityHelper.TrySetTenantId, the setting-manager extensions) read the tenant through CurrentTenant.Instance.
        context.ServiceProvider.GetRequiredService<ICurrentTenant>();
    }
}
