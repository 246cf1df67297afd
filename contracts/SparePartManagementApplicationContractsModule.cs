/*
 * Declares the application-contracts module, which ABP initializes after
 * SparePartManagementDomainModule because of DependsOn.
 */
using Volo.Abp.Modularity;

namespace Jalrinix.SparePartManagement;

[DependsOn(typeof(SparePartManagementDomainModule))]
public class SparePartManagementApplicationContractsModule : AbpModule
{
}
