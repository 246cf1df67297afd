/*
 * Provides create, read, update, delete and paged listing of area designs through ABP's
 * CrudAppService, keyed by Guid, with one DTO type for both create and update input. Creation
 * behaves as an upsert keyed by RoomId, and there is an extra lookup by room.
 */
using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

public class ThreeDHouseAreaDesignAppService : CrudAppService<
    ThreeDHouseAreaDesign, 
    ThreeDHouseAreaDesignDto, 
    Guid, 
    PagedAndSortedResultRequestDto, 
    CreateOrUpdateThreeDHouseAreaDesignDto, 
    CreateOrUpdateThreeDHouseAreaDesignDto>, IThreeDHouseAreaDesignAppService
{
    private readonly IThreeDHouseAreaDesignRepository _repository;

    public ThreeDHouseAreaDesignAppService(IThreeDHouseAreaDesignRepository repository):base(repository)
    {
        _repository = repository;
    }
    
    /// <summary>
    /// If a design already exists for input.RoomId, the call becomes an update of that design and
    /// returns its DTO. So a room already holding a design gets no second one through this path.
    /// </summary>
    public override async Task<ThreeDHouseAreaDesignDto> CreateAsync(CreateOrUpdateThreeDHouseAreaDesignDto input)
    {
        var entity = await _repository.FirstOrDefaultAsync(x => x.RoomId == input.RoomId);
        if (entity != null)
            return await UpdateAsync(entity.Id, input);
        return await base.CreateAsync(input);
    }

    /// <summary>
    /// 根据RoomId查询
    /// </summary>
    public async Task<ThreeDHouseAreaDesignDto> FindByRoomAsync(Guid id)
    {
        // The id argument is compared with RoomId, not with the design's own Id. The first
        // matching design is the one mapped.
        var result = await _repository.FirstOrDefaultAsync(x => x.RoomId == id);
        return await MapToGetOutputDtoAsync(result);
    }
}
