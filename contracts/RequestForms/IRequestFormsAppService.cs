/*
 * Declares the request-form service: paged queries and counts that share one filter type, reads,
 * create, update and delete, an Excel export, and state changes. The export input carries a
 * DownloadToken field of the kind that GetDownloadTokenAsync returns.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.RequestForms;

public interface IRequestFormsAppService : IApplicationService
{
    /// <summary>
    /// This has the same signature as IDeleteBatchSupportted.DeleteBatchAsync, but this interface
    /// does not extend that one. Code typed against IDeleteBatchSupportted therefore cannot reach
    /// this method.
    /// </summary>
    Task DeleteBatchAsync(DeleteBatchDto input);
    Task<long> GetCountAsync(GetRequestFormsInput input);
    Task<PagedResultDto<RequestFormDto>> GetListAsync(GetRequestFormsInput input);
    Task<RequestFormDto> GetAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<RequestFormDto> CreateAsync(RequestFormCreateDto input);
    Task<RequestFormDto> UpdateAsync(Guid id, RequestFormUpdateDto input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(RequestFormExcelDownloadDto input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    Task CancelAsync(CancelRequestFormDto input);
    Task ConfirmMoveRequestAsync(Guid id);
    Task UpdateStateAsync(UpdateRequestFormStateDto input);
}
