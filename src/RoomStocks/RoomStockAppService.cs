/*
 * Lists room stock entries filtered by room, room area and product, read through the injected
 * repository and returned as a list of DTOs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.RoomStocks.Dtos;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.RoomStocks;

[Authorize("SparePartManagement.RoomStocks")]
public class RoomStockAppService : SparePartManagementAppService, IRoomStockAppService
{
    private readonly IRoomStockRepository _roomStockRepository;

    public RoomStockAppService(IRoomStockRepository repository)
    {
        _roomStockRepository = repository;
    }

    /// <summary>
    /// Callers need this lookup policy as well as the class-level policy, since both attributes
    /// apply.
    /// </summary>
    [Authorize("SparePartManagement.RoomStocks.Lookup")]
    public async Task<ListResultDto<RoomStockDto>> GetListAsync(RoomStockGetInput input)
    {
        var list = await _roomStockRepository.GetListAsync(input.RoomId, input.RoomAreaId, input.ProductId).ConfigureAwait(false);

        // The whole result is mapped with no paging, so the list is returned as the repository
        // gives it.
        return new ListResultDto<RoomStockDto>(ObjectMapper.Map<List<RoomStock>, List<RoomStockDto>>(list));
    }
}
