/*
 * Declares the supplier service: paged filtered listing, get, create, update and delete by id,
 * creation from a name alone, and an Excel export whose input carries a token obtained from
 * GetDownloadTokenAsync.
 */
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.Suppliers;

public interface ISuppliersAppService : IApplicationService
{
    Task<PagedResultDto<SupplierDto>> GetListAsync(GetSuppliersInput input);
    Task<SupplierDto> GetAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<SupplierDto> CreateAsync(SupplierCreateDto input);
    Task<SupplierDto> UpdateAsync(Guid id, SupplierUpdateDto input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(SupplierExcelDownloadDto input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    Task<SupplierDto> CreateByNameAsync(string name);
}
