/*
 * Manages product factory records and exports them to an Excel file. Listing runs a count query
 * and a page query with the same filters. Create and update go through ProductFactoryManager, and
 * delete goes through the repository. The export takes two calls. First, the authorized
 * GetDownloadTokenAsync stores a random token in the distributed cache for 30 seconds. Then the
 * anonymous GetListAsExcelFileAsync checks that token and streams every matching factory as an
 * xlsx file. CreateByNameAsync is not exposed remotely and passes the name to the manager.
 */
using Microsoft.AspNetCore.Authorization;
using Jalrinix.SparePartManagement.Shared;
using MiniExcelLibs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.ProductFactories;

using Microsoft.AspNetCore.Authorization;

using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NPOI.SS.Formula.Functions;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Jalrinix.SparePartManagement.ProductFactories;

/// <summary>
/// The class policy applies to every member. Delete, Create and Edit also require narrower
/// policies, and the export method opts out with AllowAnonymous.
/// </summary>
[Authorize("SparePartManagement.ProductFactories")]
public class ProductFactoriesAppService : SparePartManagementAppService, IProductFactoriesAppService, IDeleteBatchSupportted
{
    private readonly IDistributedCache<ProductFactoryExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
    private readonly IProductFactoryRepository _productFactoryRepository;
    private readonly ProductFactoryManager _productFactoryManager;

    public ProductFactoriesAppService(IProductFactoryRepository productFactoryRepository, ProductFactoryManager productFactoryManager, IDistributedCache<ProductFactoryExcelDownloadTokenCacheItem, string> excelDownloadTokenCache)
    {
        _excelDownloadTokenCache = excelDownloadTokenCache;
        _productFactoryRepository = productFactoryRepository;
        _productFactoryManager = productFactoryManager;
    }

    /// <summary>
    /// Each id is deleted through DeleteAsync in turn, and all the deletes run inside one unit of
    /// work.
    /// </summary>
    [UnitOfWork]
    public override async Task DeleteBatchAsync(DeleteBatchDto input)
    {
        foreach (var id in input.Ids)
        {
            await DeleteAsync(id).ConfigureAwait(false);
        }
    }

    public virtual async Task<PagedResultDto<ProductFactoryDto>> GetListAsync(GetProductFactoriesInput input)
    {
        // The count uses the same filters as the page, so TotalCount is the size of the filtered
        // set. For example, 45 matches with MaxResultCount 10 gives TotalCount 45 and 10 Items.
        var totalCount = await _productFactoryRepository.GetCountAsync(input.FilterText, input.FactoryName, input.FactoryCode, input.Address, input.Contacts, input.Tel).ConfigureAwait(false);
        var items = await _productFactoryRepository.GetListAsync(input.FilterText, input.FactoryName, input.FactoryCode, input.Address, input.Contacts, input.Tel, sorting: input.Sorting, maxResultCount: input.MaxResultCount, skipCount: input.SkipCount).ConfigureAwait(false);
        return new PagedResultDto<ProductFactoryDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<ProductFactory>, List<ProductFactoryDto>>(items),
        };
    }

    public virtual async Task<ProductFactoryDto> GetAsync(Guid id)
    {
        // The repository's GetAsync throws if no factory has this id; it does not return null.
        var @ProductFactory = await _productFactoryRepository.GetAsync(id).ConfigureAwait(false);
        return ObjectMapper.Map<ProductFactory, ProductFactoryDto>(@ProductFactory);
    }

    [Authorize("SparePartManagement.ProductFactories.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _productFactoryRepository.DeleteAsync(id).ConfigureAwait(false);
    }

    [Authorize("SparePartManagement.ProductFactories.Create")]
    public virtual async Task<ProductFactoryDto> CreateAsync(ProductFactoryCreateDto input)
    {
        var @ProductFactory = await _productFactoryManager.CreateAsync(input.FactoryName, input.FactoryCode, input.Address, input.Contacts, input.Tel).ConfigureAwait(false);
        return ObjectMapper.Map<ProductFactory, ProductFactoryDto>(@ProductFactory);
    }

    [Authorize("SparePartManagement.ProductFactories.Edit")]
    public virtual async Task<ProductFactoryDto> UpdateAsync(Guid id, ProductFactoryUpdateDto input)
    {
        var @ProductFactory = await _productFactoryManager.UpdateAsync(id, input.FactoryName, input.FactoryCode, input.Address, input.Contacts, input.Tel).ConfigureAwait(false);
        return ObjectMapper.Map<ProductFactory, ProductFactoryDto>(@ProductFactory);
    }

    /// <summary>
    /// No login is required here; the cached download token is the only check this method makes.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(ProductFactoryExcelDownloadDto input)
    {
        var cacheItem = await _excelDownloadTokenCache.GetAsync(input.DownloadToken).ConfigureAwait(false);
        // A token that is missing from the cache, for example because its 30 seconds have passed,
        // is rejected with an authorization exception.
        if (cacheItem == null || input.DownloadToken != cacheItem.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // No paging arguments are passed, so the file contains every factory that matches the
        // filters.
        var ProductFactories = await _productFactoryRepository.GetListAsync(input.FilterText, input.FactoryName, input.FactoryCode, input.Address, input.Contacts, input.Tel).ConfigureAwait(false);

        var memoryStream = new MemoryStream();
        await memoryStream.SaveAsAsync(ObjectMapper.Map<List<ProductFactory>, List<ProductFactoryExcelDto>>(ProductFactories)).ConfigureAwait(false);
        // Writing leaves the stream position at the end. Rewinding to the start lets the response
        // read the whole file instead of nothing.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(memoryStream, "ProductFactories.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // 32 hex digits with no hyphens. The token is also the cache key, so the export can find
        // it directly.
        var token = Guid.NewGuid().ToString("N");
        await _excelDownloadTokenCache.SetAsync(
            token,
            new ProductFactoryExcelDownloadTokenCacheItem { Token = token },
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
            }).ConfigureAwait(false);

        return new DownloadTokenResultDto
        {
            Token = token
        };
    }

    /// <summary>
    /// Not published as an HTTP endpoint; only code in the same process can call it.
    /// </summary>
    [RemoteService(IsEnabled = false)]
    public async Task<ProductFactoryDto> CreateByNameAsync(string name)
    {
        var entity = await _productFactoryManager.CreateIfNotContainesAsync(name).ConfigureAwait(false);
        return ObjectMapper.Map<ProductFactory, ProductFactoryDto>(entity);
    }
}

/// <summary>
/// The cached value for a download token. It holds the token so the export can compare it with the
/// key it was requested by.
/// </summary>
[Serializable]
public class ProductFactoryExcelDownloadTokenCacheItem
{
    public string Token { get; set; }
}
