/*
 * Declares a single stock query whose input has no paging fields; its ListResultDto result carries
 * items without a total count.
 */
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.RoomStocks.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.RoomStocks;

public interface IRoomStockAppService : IApplicationService
{
    Task<ListResultDto<RoomStockDto>> GetListAsync(RoomStockGetInput input);
}
