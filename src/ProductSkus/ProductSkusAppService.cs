/*
 * Serves read access to product SKU records: filtered paging, lookup by id, lookup by asset code,
 * per-shelf totals for one product, and the SKUs of a product's child products at the parent SKU's
 * location. Excel export takes two steps: an authorized caller first gets a short-lived random
 * token that is stored in the distributed cache, and the anonymous export call then succeeds only
 * while that token is still cached. Every read goes through the SKU repository and is mapped to
 * DTOs by the object mapper, and the product repository is used only to find child products.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using MiniExcelLibs;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using System.IO;
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Authorization;

namespace Jalrinix.SparePartManagement.ProductSkus;

/// <summary>
/// Value stored in the distributed cache with the token string itself as the key, so a lookup by
/// the supplied token succeeds only until the entry expires.
/// </summary>
[Serializable]
public class ProductSkuExcelDownloadTokenCacheItem
{
    public string Token { get; set; }
}

[Authorize]
public class ProductSkusAppService : SparePartManagementAppService, IProductSkusAppService
{
    private readonly IDistributedCache<ProductSkuExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
    private readonly IProductSkuRepository _productSkuRepository;
    private readonly ProductSkuManager _productSkuManager;
    private readonly IProductRepository _productRepository;

    public ProductSkusAppService(
        IProductSkuRepository productSkuRepository, 
        ProductSkuManager productSkuManager, 
        IDistributedCache<ProductSkuExcelDownloadTokenCacheItem, 
        string> excelDownloadTokenCache,
        IProductRepository productRepository
        )
    {
        _excelDownloadTokenCache = excelDownloadTokenCache;
        _productSkuRepository = productSkuRepository;
        _productSkuManager = productSkuManager;
        _productRepository = productRepository;
    }

    /// <summary>
    /// Applies the same filters twice, once to count every match and once to fetch the requested
    /// page; with 45 matches, SkipCount 20 and MaxResultCount 10, the result has TotalCount 45 and
    /// 10 items.
    /// </summary>
    public virtual async Task<PagedResultDto<ProductSkuDto>> GetListAsync(GetProductSkusInput input)
    {
        var totalCount = await _productSkuRepository.GetCountAsync(
            input.ProductId,
            input.ProductionDateMin,
            input.ProductionDateMax,
            input.RoomId,
            input.ShelfId,
            input.NumMin,
            input.NumMax,
            input.IgnoreEmpty
        ).ConfigureAwait(false);
        var list = await _productSkuRepository.GetListAsync(
            input.ProductId,
            input.ProductionDateMin,
            input.ProductionDateMax,
            input.RoomId,
            input.ShelfId,
            input.NumMin,
            input.NumMax,
            input.IgnoreEmpty,
            input.Sorting,
            input.MaxResultCount,
            input.SkipCount,
            true
        ).ConfigureAwait(false);

        return new PagedResultDto<ProductSkuDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<ProductSku>, List<ProductSkuDto>>(list)
        };
    }

    public virtual async Task<ProductSkuDto> GetAsync(Guid id)
    {
        var entity = await _productSkuRepository.GetAsync(id).ConfigureAwait(false);
         
        return ObjectMapper.Map<ProductSku, ProductSkuDto>(entity);
    }

    /// <summary>
    /// Anyone may call this method, and the cached token controls access instead; a missing or
    /// expired entry throws an authorization exception before any data is read.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(ProductSkuExcelDownloadDto input)
    {
        var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken).ConfigureAwait(false);
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // Exports every matching row without paging, using skip 0 and int.MaxValue as the page
        // size; no sorting is applied, and IgnoreEmpty is fixed to false rather than taken from
        // the input.
        var query = await _productSkuRepository.GetListAsync(
            input.ProductId,
            input.ProductionDateMin,
            input.ProductionDateMax,
            input.RoomId,
            input.ShelfId,
            input.NumMin,
            input.NumMax,
            false,
            null,
            int.MaxValue,
            0,
            true
        ).ConfigureAwait(false);

        var memoryStream = new MemoryStream();
        await memoryStream.SaveAsAsync(ObjectMapper.Map<List<ProductSku>, List<ProductSkuExcelDto>>(query)).ConfigureAwait(false);
        // Writing leaves the stream positioned at its end, so it is rewound here; otherwise the
        // response would be read from the end and come out empty.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(
            memoryStream,
            "ProductSkus.xlsx",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // Format N gives 32 hex digits without hyphens, and the cache entry expires 30 seconds
        // after it is set, so the export must be requested within that window.
        var token = Guid.NewGuid().ToString("N");

        await _excelDownloadTokenCache.SetAsync(
            token,
            new ProductSkuExcelDownloadTokenCacheItem { Token = token },
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
            }
        ).ConfigureAwait(false);

        return new DownloadTokenResultDto
        {
            Token = token
        };
    }


    public async Task<ListResultDto<ProductSkuDto>> GetProductSkuByAssetCodeAsync(GetProductSkuByAssetCodeDto input)
    {
        var result = new List<ProductSkuDto>();
        var query = await _productSkuRepository.GetQueryableAsync().ConfigureAwait(false);

        // Resolves each code on its own to the first SKU whose AssetCodes text contains it as a
        // substring; a code with no match adds nothing, and a DTO already in the result is not
        // added again.
        foreach (var assetCode in input.AssetCodes)
        {
            var sku = await AsyncExecuter.FirstOrDefaultAsync(query.Where(x => !string.IsNullOrEmpty(x.AssetCodes) && x.AssetCodes.Contains(assetCode))).ConfigureAwait(false);
            if (sku != null)
            {
                // Loads Product, Room and RoomArea so the mapped DTO can carry them.
                await _productSkuRepository.EnsurePropertyLoadedAsync(sku, x => x.Product).ConfigureAwait(false);
                await _productSkuRepository.EnsurePropertyLoadedAsync(sku, x => x.Room).ConfigureAwait(false);
                await _productSkuRepository.EnsurePropertyLoadedAsync(sku, x => x.RoomArea).ConfigureAwait(false);

                var dto = ObjectMapper.Map<ProductSku, ProductSkuDto>(sku);
                result.AddIfNotContains(dto);
            }
        }

        return new ListResultDto<ProductSkuDto>(result);
    }

    public async Task<ListResultDto<ProductSkuWithoutProductDateDto>> GetListGroupByAreaAsync(GetProductSkusWithoutPageInput input)
    {
        var queryable = await _productSkuRepository.GetQueryableAsync().ConfigureAwait(false);

        var entities = await AsyncExecuter
            .ToListAsync(queryable
                .Where(x => x.ProductId == input.ProductId))
            .ConfigureAwait(false);

        // Loads the related entities one SKU at a time, which means up to three extra loads for
        // each SKU of the product.
        foreach (var item in entities)
        {
            await _productSkuRepository.EnsurePropertyLoadedAsync(item, x => x.Product).ConfigureAwait(false);
            await _productSkuRepository.EnsurePropertyLoadedAsync(item, x => x.Room).ConfigureAwait(false);
            await _productSkuRepository.EnsurePropertyLoadedAsync(item, x => x.RoomArea).ConfigureAwait(false);
        }

        //筛掉没有货架的
        //同一个区域里，同一个货架，相同的物料，汇总就行了
        return new ListResultDto<ProductSkuWithoutProductDateDto>(entities
            .Where(x => x.ShelfId.HasValue).GroupBy(x => x.ShelfId.Value)
            .Select(x =>
            {
                // Groups by ShelfId alone; the first SKU in a group supplies every mapped field
                // and Num becomes the group total, so two SKUs on one shelf with Num 3 and 5 give
                // one row with Num 8.
                var first = x.FirstOrDefault();
                var dto = ObjectMapper.Map<ProductSku, ProductSkuWithoutProductDateDto>(first);
                dto.Num = x.Sum(d => d.Num);
                return dto;
            })
            .OrderBy(x => x.RoomId)
            .ThenBy(x => x.RoomArea.Code)
            .ToList()
        );
    }

    /// <summary>
    /// Looks up the SKU, gets the child products of its product, and fetches SKUs for those child
    /// ids, filtered by the parent's RoomId, ShelfId and ProductionDate; an unknown id returns an
    /// empty list instead of an error.
    /// </summary>
    public async Task<ListResultDto<ProductSkuDto>> GetChildrenAsync(Guid id)
    {
        var parent = await _productSkuRepository.FindAsync(id, false).ConfigureAwait(false);
        if (parent == null)
        {
            return new ListResultDto<ProductSkuDto>();
        }
        var ids = (await _productRepository.GetChildrenAsync(parent.ProductId).ConfigureAwait(false)).Select(x => x.Id).ToList();
        var items = await _productSkuRepository.GetChildrenAsync(ids, parent.RoomId, parent.ShelfId, parent.ProductionDate).ConfigureAwait(false);
        return new ListResultDto<ProductSkuDto>(items.Select(sku => ObjectMapper.Map<ProductSku, ProductSkuDto>(sku)).ToList());
    }
}
