/*
 * Declares the application services of the 3D warehouse model. Each interface builds on ABP's
 * ICrudAppService, so get, paged list, create, update and delete come with it, with one
 * create-or-update DTO for both writes. The style, store, group and bin services add nothing; the
 * area service adds initializing from a number, lookup by room, fetching an initial design JSON,
 * copying under a new number and saving to a room; the design service adds lookup by room.
 */
using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

public interface IThreeDHouseAreaAppService : ICrudAppService<ThreeDHouseAreaDto, Guid, GetThreeDHouseAreasRequestDto,
    CreateOrUpdateThreeDHouseAreaDto, CreateOrUpdateThreeDHouseAreaDto>
{
    Task<ThreeDHouseAreaDto> InitialStoreAsync(ThreeDHouseInitialStoreDto input);
    Task<ThreeDHouseAreaDto> FindByRoomAsync(Guid roomId);
    Task<ThreeDHouseAreaDesignDto> GetInitJsonAsync(ThreeDHouseInitialStoreDto input);
    Task<ThreeDHouseAreaDto> CopyAsync(Guid id, CopyThreeDHouseAreaDto input);
    Task<ThreeDHouseAreaDto> SaveToRoomAsync(Guid id);
}

public interface IThreeDHouseAreaDesignAppService : ICrudAppService<ThreeDHouseAreaDesignDto, Guid,
    PagedAndSortedResultRequestDto, CreateOrUpdateThreeDHouseAreaDesignDto, CreateOrUpdateThreeDHouseAreaDesignDto>
{
    /// <summary>
    /// The parameter is named id, while the area service's method of the same name takes roomId.
    /// </summary>
    Task<ThreeDHouseAreaDesignDto> FindByRoomAsync(Guid id);
}

public interface IThreeDHouseAreaStyleAppService : ICrudAppService<ThreeDHouseAreaStyleDto, Guid,
    PagedAndSortedResultRequestDto, CreateOrUpdateThreeDHouseAreaStyleDto, CreateOrUpdateThreeDHouseAreaStyleDto>
{
}

public interface IThreeDHouseStoreAppService : ICrudAppService<ThreeDHouseStoreDto, Guid,
    PagedAndSortedResultRequestDto, CreateOrUpdateThreeDHouseStoreDto, CreateOrUpdateThreeDHouseStoreDto>
{
}

public interface IThreeDHouseGroupAppService : ICrudAppService<ThreeDHouseGroupDto, Guid,
    PagedAndSortedResultRequestDto, CreateOrUpdateThreeDHouseGroupDto, CreateOrUpdateThreeDHouseGroupDto>
{
}

public interface IThreeDHouseBinAppService : ICrudAppService<ThreeDHouseBinDto, Guid,
    PagedAndSortedResultRequestDto, CreateOrUpdateThreeDHouseBinDto, CreateOrUpdateThreeDHouseBinDto>
{
}
