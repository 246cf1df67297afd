/*
 * Declares the product-category service. It provides paged and unpaged listing, a get by id,
 * single and batch deletion, create and update, and creation from a name string. It also has an
 * Excel download whose input carries a download token, a call that returns such a token, and a
 * paged listing that adds stock figures per category.
 */
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.ProductCategories;

public interface IProductCategoriesAppService : IApplicationService
{
    Task<PagedResultDto<ProductCategoryDto>> GetListAsync(GetProductCategoriesInput input);
    Task<ProductCategoryDto> GetAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task DeleteBatchAsync(DeleteBatchDto input);
    Task<ProductCategoryDto> CreateAsync(ProductCategoryCreateDto input);
    Task<ProductCategoryDto> UpdateAsync(Guid id, ProductCategoryUpdateDto input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(ProductCategoryExcelDownloadDto input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    /// <summary>
    /// Returns a ListResultDto rather than a paged result; its input offers LoadChildren and
    /// Recursive flags instead of paging.
    /// </summary>
    Task<ListResultDto<ProductCategoryDto>> GetListAllAsync(GetAllProductCategoriesInput input);
    Task<ProductCategoryDto> CreateByNameAsync(string names);
    Task<PagedResultDto<ProductCategoryWithStockDto>> GetListWithStockAsync(GetListWithStockRequestDto input);
}
