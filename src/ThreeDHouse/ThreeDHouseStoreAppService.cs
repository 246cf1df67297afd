using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

/// <summary>
/// Provides standard create, read, update, delete and paged listing of stores through ABP's
/// CrudAppService. One DTO type serves as both create and update input.
/// </summary>
public class ThreeDHouseStoreAppService : CrudAppService<
    ThreeDHouseStore, 
    ThreeDHouseStoreDto, 
    Guid, 
    PagedAndSortedResultRequestDto, 
    CreateOrUpdateThreeDHouseStoreDto, 
    CreateOrUpdateThreeDHouseStoreDto>, IThreeDHouseStoreAppService
{
    private readonly IThreeDHouseStoreRepository _repository;

    public ThreeDHouseStoreAppService(IThreeDHouseStoreRepository repository):base(repository)
    {
        _repository = repository;
    }
}
