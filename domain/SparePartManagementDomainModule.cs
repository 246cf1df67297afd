/*
 * Registers the module's localization resource with English as its default culture, reads its
 * texts from the virtual JSON folder, and makes it the default resource.
 */
using Jalrinix.SparePartManagement.Localization;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace Jalrinix.SparePartManagement;

public class SparePartManagementDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources.Add<SparePartManagementResource>("en").AddVirtualJson("/Localization/SparePartManagement");
            options.DefaultResourceType = typeof(SparePartManagementResource);
        });
    }
}
