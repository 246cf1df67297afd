/*
 * Declares the check-plan service: paged list, read, create, update, delete, an Excel export with
 * a download token, and the publish and stop actions. Batch delete comes from
 * IDeleteBatchSupportted instead of being declared here.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.StoreChecks;

public interface IStoreCheckPlansAppService : IApplicationService, IDeleteBatchSupportted
{
    Task<PagedResultDto<StoreCheckPlanDto>> GetListAsync(GetStoreCheckPlansInput input);
    Task<StoreCheckPlanDto> GetAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<StoreCheckPlanDto> CreateAsync(StoreCheckPlanCreateDto input);
    Task<StoreCheckPlanDto> UpdateAsync(Guid id, StoreCheckPlanUpdateDto input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(StoreCheckPlanExcelDownloadDto input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    Task StopAsync(StoreCheckPlanStopInput input);
    Task PublishAsync(Guid id);
}
