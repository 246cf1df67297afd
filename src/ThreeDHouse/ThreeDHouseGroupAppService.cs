/*
 * Provides standard create, read, update, delete and paged listing of groups through ABP's
 * CrudAppService. One DTO type serves as both create and update input.
 */
using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

public class ThreeDHouseGroupAppService : CrudAppService<
    ThreeDHouseGroup, 
    ThreeDHouseGroupDto, 
    Guid, 
    PagedAndSortedResultRequestDto, 
    CreateOrUpdateThreeDHouseGroupDto, 
    CreateOrUpdateThreeDHouseGroupDto>, IThreeDHouseGroupAppService
{
    private readonly IThreeDHouseGroupRepository _repository;

    public ThreeDHouseGroupAppService(IThreeDHouseGroupRepository repository):base(repository)
    {
        _repository = repository;
    }
}
