/*
 * Standard ABP CRUD for store boxes, using one DTO for both create and update, plus an operation
 * that links a box to a store area.
 */
using Jalrinix.SparePartManagement.StoreBoxes.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.StoreBoxes;

public interface IStoreBoxAppService : ICrudAppService<StoreBoxDto, Guid, StoreBoxGetListInput, CreateUpdateStoreBoxDto, CreateUpdateStoreBoxDto>
{
    Task LinkToStoreAreaAsync(StoreBoxLinkToStoreAreaDto input);
}
