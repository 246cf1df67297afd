/*
 * Provides standard create, read, update, delete and paged listing of bins through ABP's
 * CrudAppService. The class-level Authorize attribute applies to every method, including the
 * inherited CRUD ones.
 */
using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;
using Jalrizo.Shared.Identity;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

[Authorize]
public class ThreeDHouseBinAppService : CrudAppService<
    ThreeDHouseBin, 
    ThreeDHouseBinDto, 
    Guid, 
    PagedAndSortedResultRequestDto, 
    CreateOrUpdateThreeDHouseBinDto,
    CreateOrUpdateThreeDHouseBinDto>, IThreeDHouseBinAppService
{
    private readonly IThreeDHouseBinRepository _repository;
    private readonly IThreeDHouseAreaRepository _areaRepository;

    /// <summary>
    /// The area repository comes first in the parameter list. Only the bin repository is passed to
    /// the base class for the CRUD work.
    /// </summary>
    public ThreeDHouseBinAppService(IThreeDHouseAreaRepository areaRepository,IThreeDHouseBinRepository repository):base(repository)
    {
        _areaRepository = areaRepository;
        _repository = repository;
    }
}
