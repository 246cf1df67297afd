/*
 * Declares the product-factory service: paged listing, get, delete, create, update and creation
 * from a name alone. It also has an Excel download whose input carries a download token, next to a
 * call that returns such a token.
 */
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.ProductFactories;

public interface IProductFactoriesAppService : IApplicationService
{
    Task<PagedResultDto<ProductFactoryDto>> GetListAsync(GetProductFactoriesInput input);
    Task<ProductFactoryDto> GetAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<ProductFactoryDto> CreateAsync(ProductFactoryCreateDto input);
    Task<ProductFactoryDto> UpdateAsync(Guid id, ProductFactoryUpdateDto input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(ProductFactoryExcelDownloadDto input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    Task<ProductFactoryDto> CreateByNameAsync(string name);
}
