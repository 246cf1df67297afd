/*
 * ABP module that registers the database context with default repositories and points it at
 * PostgreSQL through Npgsql, using the Default connection string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

[DependsOn(typeof(SparePartManagementDomainModule), typeof(AbpEntityFrameworkCoreModule))]
public class SparePartManagementEntityFrameworkCoreModule : AbpModule
{
    /// <summary>
    /// The static constructor runs once, before the module's first use, so the switch is set
    /// process-wide early.
    /// </summary>
    static SparePartManagementEntityFrameworkCoreModule()
    {
        // The code writes local and unspecified times (Clock.Now, DTO dates) into timestamp columns.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // A missing Default entry gives null here, and that null is passed on to UseNpgsql.
        var connectionString = context.Services.GetConfiguration().GetConnectionString("Default");
        context.Services.AddAbpDbContext<SparePartManagementDbContext>(options =>
        {
            // includeAllEntities also gives repositories to non-aggregate entities, such as the 3D
            // stores, groups and bins.
            options.AddDefaultRepositories(includeAllEntities: true);
        });
        Configure<AbpDbContextOptions>(options => options.Configure(ctx => ctx.DbContextOptions.UseNpgsql(connectionString)));
    }
}
