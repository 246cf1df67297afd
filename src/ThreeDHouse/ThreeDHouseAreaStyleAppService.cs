/*
 * Provides standard create, read, update, delete and paged listing of area styles through ABP's
 * CrudAppService. One DTO type serves as both create and update input.
 */
using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

public class ThreeDHouseAreaStyleAppService : CrudAppService<
    ThreeDHouseAreaStyle, 
    ThreeDHouseAreaStyleDto, 
    Guid, 
    PagedAndSortedResultRequestDto, 
    CreateOrUpdateThreeDHouseAreaStyleDto, 
    CreateOrUpdateThreeDHouseAreaStyleDto>, IThreeDHouseAreaStyleAppService
{
    private readonly IThreeDHouseAreaStyleRepository _repository;

    /// <summary>
    /// The same repository is handed to the base class, which carries out all the CRUD operations.
    /// </summary>
    public ThreeDHouseAreaStyleAppService(IThreeDHouseAreaStyleRepository repository):base(repository)
    {
        _repository =repository;
    }
}
