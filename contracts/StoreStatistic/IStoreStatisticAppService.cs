/*
 * Declares the store statistics service: the enum lists for the statistics page, and three queries
 * that each take the same StoreStatisticInputDto and return a FactoryData.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.StoreStatistic;

/// <summary>
/// 仓库统计
/// </summary>
public interface IStoreStatisticAppService : IApplicationService
{
    StatisticEnumDtos GetEnums();

    Task<FactoryData> GetStatic(StoreStatisticInputDto input);

    Task<FactoryData> StatisticFactory(StoreStatisticInputDto input);

    Task<FactoryData> GetHistoryInventoryStatistic(StoreStatisticInputDto input);
}
