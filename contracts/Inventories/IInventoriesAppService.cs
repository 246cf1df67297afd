/*
 * Declares read-only inventory operations: paged listing, single lookup by id, and an Excel
 * download. The download input carries a DownloadToken string, and GetDownloadTokenAsync returns a
 * DownloadTokenResultDto.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.Inventories;

public interface IInventoriesAppService : IApplicationService
{
    Task<PagedResultDto<InventoryDto>> GetListAsync(GetInventoriesInput input);

    Task<InventoryDto> GetAsync(Guid id);

    Task<IRemoteStreamContent> GetListAsExcelFileAsync(InventoryExcelDownloadDto input);

    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
}
