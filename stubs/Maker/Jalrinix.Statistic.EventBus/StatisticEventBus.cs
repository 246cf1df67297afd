// Stands in for Jalrinix.Statistic.EventBus (the maker's statistic event contracts): its module class; nothing of it is called.
using Volo.Abp.Modularity;

namespace Jalrinix.Statistic.EventBus;

public class StatisticEventBusContractsModule : AbpModule
{
}
