/*
 * Declares read, Excel export and cancel operations for check jobs; it has no create, update or
 * delete. The export input carries a token of the kind that GetDownloadTokenAsync returns.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.StoreCheckJobs;

public interface IStoreCheckJobsAppService : IApplicationService
{
    Task<PagedResultDto<StoreCheckJobDto>> GetListAsync(GetStoreCheckJobsInput input);
    Task<StoreCheckJobDto> GetAsync(Guid id);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(StoreCheckJobExcelDownloadDto input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    Task CancelAsync(CancellJobInput input);
}
