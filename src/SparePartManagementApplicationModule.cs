/*
 * Sets up the spare-part application layer as an ABP module. The DependsOn list makes ABP
 * initialize the listed modules first. ConfigureServices wires AutoMapper with this assembly's
 * profiles and binds the ThreeDHouseInitialOptions configuration section. PostConfigureServices
 * applies the audit-log post-configuration after all modules' ConfigureServices have run.
 */
using AutoMapper;
using DataPipeline.Application.Contracts;
using Jalrinix.Abp.Trees;
using Jalrinix.AbpFlowable;
using Jalrinix.AuditLog.Core;
using Jalrinix.Basals.Workflows;
using Jalrinix.Statistic.EventBus;
using Jalrinix.WorkOrder;
using Jalrinix.SparePartManagement.ThreeDHouse.Initial;
using Jalrizo.Shared.Identity;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.Caching;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Modularity;

namespace Jalrinix.SparePartManagement;

[DependsOn(
    typeof(JalrizoSharedIdentityModule),
    typeof(DataPipelineApplicationContractsModule),
    typeof(SparePartManagementDomainModule),
    typeof(SparePartManagementApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(AbpCachingModule),
    typeof(AbpTreesApplicationModule),
    typeof(AbpDistributedLockingAbstractionsModule),
    typeof(BasalsWorkflowsModule),
    typeof(AbpFlowableApplicationModule),
    typeof(HdAuditLogCoreModule),
    typeof(StatisticEventBusContractsModule),
    typeof(WorkOrderApplicationContractsModule)
)]
public class SparePartManagementApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<SparePartManagementApplicationModule>();
        // validate: true makes AutoMapper check this assembly's mapping configuration at startup,
        // so an invalid map fails when the app starts instead of at the first mapping call.
        Configure<AbpAutoMapperOptions>(options => { options.AddMaps<SparePartManagementApplicationModule>(validate: true); });
        // The 3D template of new areas (ThreeDHouseAreaAppService.InitialOptions).
        context.Services.Configure<ThreeDHouseInitialOptions>(context.Services.GetConfiguration().GetSection("ThreeDHouseInitialOptions"));
    }

    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        context.PostConfigureAuditLog<SparePartManagementApplicationModule>();
    }
}
