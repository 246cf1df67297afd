/*
 * Declares the check-form service: paged queries and counts, reads by id or by batch, create,
 * update and delete, and two Excel exports. It also covers per-form item and product queries,
 * adding and removing products, a checkability test, and a refresh of abnormal counts. Both
 * exports take their download token inside the input, of the kind that GetDownloadTokenAsync
 * returns.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.StoreCheckForms;

public interface IStoreCheckFormsAppService : IApplicationService
{
    /// <summary>
    /// Declared directly rather than by extending IDeleteBatchSupportted, so code typed against
    /// that interface cannot reach it.
    /// </summary>
    Task DeleteBatchAsync(DeleteBatchDto input);
    Task<long> GetCountAsync(GetStoreCheckFormsInput input);
    Task<PagedResultDto<StoreCheckFormDto>> GetListAsync(GetStoreCheckFormsInput input);
    Task<StoreCheckFormDto> GetAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<StoreCheckFormDto> CreateAsync(StoreCheckFormCreateDto input);
    Task<StoreCheckFormDto> UpdateAsync(Guid id, StoreCheckFormUpdateDto input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(StoreCheckFormExcelDownloadDto input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    Task<StoreCheckFormDto> GetByBatchAsync(string batch);
    Task<IRemoteStreamContent> GetDetailsAsExcelFileAsync(Guid id, GetDetailsAsExcelFileInput input);
    Task<PagedResultDto<StoreCheckFormItemDto>> GetItemsAsync(GetStoreCheckFormItemsRequestDto input);
    Task<PagedResultDto<StoreCheckFormProductDto>> GetProductsAsync(StoreCheckFormProductRequestDto input);
    /// <summary>
    /// The form id is a separate parameter here, whereas DeleteProductAsync takes it inside its
    /// DTO.
    /// </summary>
    Task AddProductAsync(Guid formId, StoreCheckFormProductCreateDto input);
    Task DeleteProductAsync(StoreCheckFormProductDeleteDto input);
    Task<bool> IsCheckableAsync(Guid id);
    /// <summary>
    /// Takes no arguments, so the call is not scoped to a single form.
    /// </summary>
    Task UpdateAbnormalCountAsync();
}
