/*
 * Declares the store-form service: create in two variants with the same input and output, update,
 * single and batch delete, reads by id or by request form, and paged lists of forms, items and
 * form-with-item rows. It also covers cancel, import with its template, and an Excel history for
 * one product.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.AbpExtensions.Core.Files;
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.StoreForms;

public interface IStoreFormsAppService : IApplicationService
{
    Task<StoreFormDto> CreateAsync(StoreFormCreateDto input);
    Task<StoreFormDto> CreateWithoutAuthAsync(StoreFormCreateDto input);
    Task<StoreFormDto> UpdateAsync(Guid id, StoreFormUpdateDto input);
    Task DeleteAsync(Guid id);
    Task DeleteBatchAsync(DeleteBatchDto input);
    /// <summary>
    /// isLoadDetail defaults to true. C# takes an optional value from the type used at the call
    /// site, so calls through this interface that omit it pass true.
    /// </summary>
    Task<StoreFormDto> GetAsync(Guid id, bool isLoadDetail = true);
    Task<PagedResultDto<StoreFormDto>> GetListAsync(GetStoreFormsInput input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    Task<FileDto> GetImportTemplateAsync();
    Task<ImportStoreFromItemResultDto> ImportAsync(List<ImportStoreFromItemInput> items);
    Task<FileDto> GetFormHistoryAsExcelFileAsync(StoreFormByProductExcelDownloadInput input);
    Task<ListResultDto<StoreFormDto>> GetByRequestFormAsync(GetByRequestFormInput input);
    Task CancelAsync(Guid id);
    Task<StoreFormWithItemOutput> GetListStoreFormWithItemAsync(GetListStoreFormWithItemInput input);
    Task<PagedResultDto<StoreFormItemDto>> GetItemsAsync(StoreFormItemRequestDto req);
}
