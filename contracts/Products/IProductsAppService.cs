/*
 * Declares the product service contract. It covers create, either single or batched with row
 * errors in the result, plus delete, update and batch delete. Reads work by id, QR code and paged
 * filters, including lists with navigation data, SKUs, stock details or store-form counts. It also
 * offers lookups for suppliers, categories and factories, per-room and child stock queries, QR
 * code upkeep, minimum-stock update, Excel downloads whose inputs carry a download token, and a
 * template download.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreForms;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.Products;

public interface IProductsAppService : IApplicationService
{
    Task<ProductDto> CreateAsync(ProductCreateDto input);
    /// <summary>
    /// Returns a ProductCreateBatchResultDto whose Errors map is keyed by Excel row number, rather
    /// than throwing a single result for the whole batch.
    /// </summary>
    Task<ProductCreateBatchResultDto> CreateBatchAsync(ProductCreateBatchDto input);
    Task DeleteAsync(Guid id);
    Task DeleteBatchAsync(DeleteBatchDto input);
    Task<ProductDto> UpdateAsync(Guid id, ProductUpdateDto input);
    Task<ProductDto> GetAsync(Guid id);
    Task<PagedResultDto<ProductWithNavigationPropertiesDto>> GetListAsync(GetProductsInput input);
    Task<ProductWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id);
    Task<PagedResultDto<LookupDto<Guid?>>> GetSupplierLookupAsync(LookupRequestDto input);
    Task<PagedResultDto<LookupDto<Guid?>>> GetProductCategoryLookupAsync(LookupRequestDto input);
    Task<PagedResultDto<LookupDto<Guid?>>> GetProductFactoryLookupAsync(LookupRequestDto input);
    /// <summary>
    /// Room ids in the input are optional, and the result lists one ProductStockWithRoomDto per
    /// entry.
    /// </summary>
    Task<ListResultDto<ProductStockWithRoomDto>> GetProductStockInRoomsAsync(GetProductStockInRoomsInput input);
    Task<IRemoteStreamContent> DownloadListWithFormsAsync(DownloadListWithFormsDto input);
    Task<PagedResultDto<ProductWithFormsDto>> GetListWithFormsAsync(GetListWithFormsRequestDto input);
    Task<PagedResultDto<StoreFormWithProductSnapshootDto>> GetFormsAsync(GetProductFormsRequestDto input);
    /// <summary>
    /// Returns a small wrapper DTO holding one bool rather than a bare bool.
    /// </summary>
    Task<CheckProductIsMustReturnedOutputDto> CheckProductIsMustReturnedAsync(Guid id);
    Task<ProductDto> AddQrCodesAsync(AddQrCodesInput input);
    Task<ProductDto> RemoveQrCodesAsync(RemoveQrCodesInput input);
    Task<ProductDto> GetByQrCodeAsync(string qrCode);
    Task<List<string>> GetQrCodesAsync(Guid id);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(ProductExcelDownloadDto input);
    Task<ListResultDto<ProductDto>> GetChildrenAsync(GetChildrenProductDto input);
    Task<ListResultDto<ProductStockWithRoomDto>> GetChildrenProductStockInRoomAreaAsync(GetChildrenProductStockInRoomAreaInput input);
    Task UpdateMinStockAsync(UpdateMinStockDto input);
    Task<PagedResultDto<ProductWithDetailsDto>> GetListWithDetailsAsync(GetListWithDetailsInput input);
    Task<PagedResultDto<ProductWithSkuDto>> GetListWithSkuAsync(GetProductsInput input);
    /// <summary>
    /// Returns a tuple of bytes and a string, unlike the other downloads here, which return
    /// IRemoteStreamContent.
    /// </summary>
    Task<(byte[], string)> DownLoadTemplate();
    /// <summary>
    /// Takes no input and returns nothing, so it works over products as a whole rather than over a
    /// single id.
    /// </summary>
    Task UpdateChildCount();
}
