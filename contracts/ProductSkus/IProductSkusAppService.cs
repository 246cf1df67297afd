/*
 * Declares two SKU services. The first reads SKUs through paged lists, single lookup, an Excel
 * download with a download token, lookup by asset codes, an unpaged list for one product, and the
 * children of one SKU id. The second has only two parameterless tasks, Init and InitExpiredDate.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.ProductSkus;

public interface IProductSkusAppService : IApplicationService
{
    Task<PagedResultDto<ProductSkuDto>> GetListAsync(GetProductSkusInput input);
    Task<ProductSkuDto> GetAsync(Guid id);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(ProductSkuExcelDownloadDto input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    Task<ListResultDto<ProductSkuDto>> GetProductSkuByAssetCodeAsync(GetProductSkuByAssetCodeDto input);
    Task<ListResultDto<ProductSkuWithoutProductDateDto>> GetListGroupByAreaAsync(GetProductSkusWithoutPageInput input);
    Task<ListResultDto<ProductSkuDto>> GetChildrenAsync(Guid id);
}

public interface IProductSkusInitAppService : IApplicationService
{
    Task Init();
    Task InitExpiredDate();
}
