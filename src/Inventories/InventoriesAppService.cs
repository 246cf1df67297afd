/*
 * Serves inventory records read-only: a paged list, lookup by id, and an Excel export of every
 * record that matches the filters. The export is marked anonymous and is gated instead by a
 * download token. GetDownloadTokenAsync, which needs the class's Default permission, stores that
 * token in the distributed cache for 30 seconds. A caller must fetch a token first and pass it to
 * GetListAsExcelFileAsync. Entities come from the inventory repository and are mapped to DTOs
 * through ObjectMapper.
 */
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using MiniExcelLibs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.DistributedLocking;

namespace Jalrinix.SparePartManagement.Inventories
{

    [Authorize(SparePartManagementPermissions.Inventories.Default)]
    public class InventoriesAppService :
        SparePartManagementAppService,
        IInventoriesAppService
    {
        private readonly IDistributedCache<InventoryExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
        private readonly IInventoryRepository _inventoryRepository;
        private readonly InventoryManager _inventoryManager;

        public InventoriesAppService(
            IInventoryRepository inventoryRepository, InventoryManager inventoryManager,
            IDistributedCache<InventoryExcelDownloadTokenCacheItem, string> excelDownloadTokenCache)
        {
            _excelDownloadTokenCache = excelDownloadTokenCache;
            _inventoryRepository = inventoryRepository;
            _inventoryManager = inventoryManager;
        }

        /// <summary>
        /// Runs a count query and a page query with the same eleven filters. TotalCount covers all
        /// matches, while Items holds only the page chosen by Sorting, SkipCount and
        /// MaxResultCount.
        /// </summary>
        public virtual async Task<PagedResultDto<InventoryDto>> GetListAsync(GetInventoriesInput input)
        {
            var totalCount = await _inventoryRepository.GetCountAsync(input.FilterText, input.ProductId, input.OperateType, input.NumMin, input.NumMax, input.Batch, input.IsAccounOf, input.OperatorName, input.OperatorId, input.OperationTimeMin, input.OperationTimeMax);
            var items = await _inventoryRepository.GetListAsync(input.FilterText, input.ProductId, input.OperateType, input.NumMin, input.NumMax, input.Batch, input.IsAccounOf, input.OperatorName, input.OperatorId, input.OperationTimeMin, input.OperationTimeMax, input.Sorting, input.MaxResultCount, input.SkipCount);

            return new PagedResultDto<InventoryDto>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<Inventory>, List<InventoryDto>>(items)
            };
        }

        public virtual async Task<InventoryDto> GetAsync(Guid id)
        {
            return ObjectMapper.Map<Inventory, InventoryDto>(await _inventoryRepository.GetAsync(id));
        }

        /// <summary>
        /// AllowAnonymous overrides the class-level permission, so the token check below is the
        /// only gate on this export.
        /// </summary>
        [AllowAnonymous]
        public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(InventoryExcelDownloadDto input)
        {
            // A missing entry means the token was never issued or its 30 seconds have passed. The
            // entry is not removed here, so a token works for repeated downloads until it expires.
            var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken);
            if (downloadToken == null || input.DownloadToken != downloadToken.Token)
            {
                throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
            }

            // Uses the same filters as GetListAsync but passes no sorting or paging arguments, so
            // the sheet holds every matching record.
            var inventories = await _inventoryRepository.GetListAsync(input.FilterText, input.ProductId, input.OperateType, input.NumMin, input.NumMax, input.Batch, input.IsAccounOf, input.OperatorName, input.OperatorId, input.OperationTimeMin, input.OperationTimeMax);

            var memoryStream = new MemoryStream();
            await MiniExcel.SaveAsAsync(memoryStream, ObjectMapper.Map<List<Inventory>, List<InventoryExcelDto>>(inventories));
            // Rewinds to the start after MiniExcel writes; otherwise the returned content would be
            // read from the end and come out empty.
            memoryStream.Seek(0, SeekOrigin.Begin);

            return new RemoteStreamContent(memoryStream, "Inventories.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }

        public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
        {
            // Format "N" gives 32 hex digits without hyphens. That string is both the cache key
            // and the stored Token value checked on download.
            var token = Guid.NewGuid().ToString("N");
            
            await _excelDownloadTokenCache.SetAsync(
                token,
                new InventoryExcelDownloadTokenCacheItem { Token = token },
                new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
                });

            return new DownloadTokenResultDto
            {
                Token = token
            };
        }


    }

    [Serializable]
    public class InventoryExcelDownloadTokenCacheItem
    {
        public string Token { get; set; }
    }
}
