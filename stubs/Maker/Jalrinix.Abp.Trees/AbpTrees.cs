// Stands in for Jalrinix.Abp.Trees (the maker's tree-entity module): its module class; nothing of it is called.
using Volo.Abp.Modularity;

namespace Jalrinix.Abp.Trees;

public class AbpTreesApplicationModule : AbpModule
{
}
