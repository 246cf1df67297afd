/*
 * Host module over the application and EF Core modules that makes sure the database exists when
 * the app starts.
 */
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Jalrinix.SparePartManagement;

[DependsOn(
    typeof(SparePartManagementApplicationModule),
    typeof(SparePartManagementEntityFrameworkCoreModule)
)]
public class SparePartManagementHttpApiHostModule : AbpModule
{
    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // The DbContext is scoped, so it needs a scope of its own. EnsureCreated builds the
        // database and its tables when they are missing, and it never alters a schema that is
        // already there.
        using var scope = context.ServiceProvider.CreateScope();
        await scope.ServiceProvider.GetRequiredService<SparePartManagementDbContext>().Database.EnsureCreatedAsync();
    }
}
