/*
 * Application service for supplier records: paged and filtered listing, lookup, creation, update,
 * single and batch deletion, and an Excel export guarded by a short-lived download token. Reads
 * and deletes go straight to the supplier repository, while creation and updates go through
 * SupplierManager; results are mapped to DTOs with ObjectMapper. An Excel download takes two
 * calls: GetDownloadTokenAsync stores a token in the distributed cache, then
 * GetListAsExcelFileAsync accepts only a token it finds there. The cache is the only state the two
 * calls share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement;
using Jalrinix.SparePartManagement.Permissions;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.Suppliers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Jalrinix.SparePartManagement.Suppliers
{
    /// <summary>
    /// Cache entry for an Excel download token; GetDownloadTokenAsync stores it with the token
    /// itself as the cache key.
    /// </summary>
    [Serializable]
    public class SupplierExcelDownloadTokenCacheItem
{
    /// <summary>
    /// Holds the same string as the cache key, so the export compares the requested token against
    /// it.
    /// </summary>
    public string Token { get; set; }
}
}

namespace Jalrinix.SparePartManagement.Suppliers
{
    [Authorize(SparePartManagementPermissions.Suppliers.Default)]
    public class SuppliersAppService : SparePartManagementAppService, ISuppliersAppService
    {
        /// <summary>
        /// Keyed by token string; entries are written by GetDownloadTokenAsync and read by
        /// GetListAsExcelFileAsync.
        /// </summary>
        private readonly IDistributedCache<SupplierExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
        private readonly ISupplierRepository _supplierRepository;
        private readonly SupplierManager _supplierManager;

        

    public SuppliersAppService(
            ISupplierRepository supplierRepository,
            SupplierManager supplierManager, IDistributedCache<SupplierExcelDownloadTokenCacheItem, string> excelDownloadTokenCache)
        {
            _excelDownloadTokenCache = excelDownloadTokenCache;
            _supplierRepository = supplierRepository;
            _supplierManager = supplierManager;
        }

        /// <summary>
        /// Every id is deleted inside one unit of work, so a failure part way through the loop
        /// aborts the whole batch rather than committing part of it.
        /// </summary>
        [UnitOfWork]
        [Authorize(SparePartManagementPermissions.Suppliers.Delete)]
        public override async Task DeleteBatchAsync(DeleteBatchDto input)
        {
            foreach (var id in input.Ids)
            {
                await DeleteAsync(id).ConfigureAwait(false);
            }
        }

        public virtual async Task<PagedResultDto<SupplierDto>> GetListAsync(GetSuppliersInput input)
        {
            // The count uses the same filters as the page query but no sorting or paging, so
            // TotalCount covers all matches; with 45 matches, SkipCount 40 and MaxResultCount 10,
            // Items holds 5 and TotalCount is 45.
            var totalCount = await _supplierRepository.GetCountAsync(input.FilterText, input.SupplierName, input.SupplierCode, input.SupplierAddress, input.Contacts, input.Tel).ConfigureAwait(false);
            var items = await _supplierRepository.GetListAsync(input.FilterText, input.SupplierName, input.SupplierCode, input.SupplierAddress, input.Contacts, input.Tel, input.Sorting, input.MaxResultCount, input.SkipCount).ConfigureAwait(false);

            return new PagedResultDto<SupplierDto>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<Supplier>, List<SupplierDto>>(items)
            };
        }


        public virtual async Task<SupplierDto> GetAsync(Guid id)
        {
            return ObjectMapper.Map<Supplier, SupplierDto>(await _supplierRepository.GetAsync(id).ConfigureAwait(false));
        }

        /// <summary>
        /// Needs the Delete permission on top of the class-wide Default permission.
        /// </summary>
        [Authorize(SparePartManagementPermissions.Suppliers.Delete)]
        public virtual async Task DeleteAsync(Guid id)
        {
            await _supplierRepository.DeleteAsync(id).ConfigureAwait(false);
        }

        [Authorize(SparePartManagementPermissions.Suppliers.Create)]
        public virtual async Task<SupplierDto> CreateAsync(SupplierCreateDto input)
        {
            // Creation goes through SupplierManager rather than the repository.
            var supplier = await _supplierManager.CreateAsync(input.SupplierName, input.SupplierCode, input.SupplierAddress, input.Contacts, input.Tel).ConfigureAwait(false);

            return ObjectMapper.Map<Supplier, SupplierDto>(supplier);
        }

        [Authorize(SparePartManagementPermissions.Suppliers.Edit)]
        public virtual async Task
            <SupplierDto> UpdateAsync(Guid id, SupplierUpdateDto input)
        {
            var supplier = await _supplierManager.UpdateAsync(id, input.SupplierName, input.SupplierCode, input.SupplierAddress, input.Contacts, input.Tel).ConfigureAwait(false);

            return ObjectMapper.Map<Supplier, SupplierDto>(supplier);
        }

        /// <summary>
        /// Anonymous callers are let in here, so a valid cached token is the only gate; getting one
        /// needs the Default permission through GetDownloadTokenAsync.
        /// </summary>
        [AllowAnonymous]
        public virtual async Task
            <IRemoteStreamContent> GetListAsExcelFileAsync(SupplierExcelDownloadDto input)
        {
            var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken).ConfigureAwait(false);
            // A missing or expired entry gives null and is rejected, as is an entry whose stored
            // token differs from the one requested.
            if (downloadToken == null || input.DownloadToken != downloadToken.Token)
            {
                throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
            }

            // No paging arguments are passed, so the file holds every supplier that matches the
            // filters.
            var items = await _supplierRepository.GetListAsync(input.FilterText, input.SupplierName, input.SupplierCode, input.SupplierAddress, input.Contacts, input.Tel).ConfigureAwait(false);
            var dto = ObjectMapper.Map<List<Supplier>, List<SupplierExcelDto>>(items);
            var memoryStream = new MemoryStream();
            await MiniExcel.SaveAsAsync(memoryStream, dto).ConfigureAwait(false);
            // Rewinds the stream after writing; otherwise its position would sit at the end and
            // the response would read no bytes.
            memoryStream.Seek(0, SeekOrigin.Begin);

            return new RemoteStreamContent(memoryStream, "Suppliers.xlsx",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }


        public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
        {
            // Format "N" gives 32 hex digits with no hyphens.
            var token = Guid.NewGuid().ToString("N");

            // The entry expires 30 seconds after it is written, and the export leaves it in the
            // cache, so the token can be used again until then.
            await _excelDownloadTokenCache.SetAsync(
                token,
                new SupplierExcelDownloadTokenCacheItem { Token = token },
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

        /// <summary>
        /// Disabled as a remote service, so it is not exposed over HTTP and can only be called
        /// in-process.
        /// </summary>
        [RemoteService(true, IsEnabled = false)]
        public async Task<SupplierDto> CreateByNameAsync(string name)
        {
            var supplier = await _supplierManager.CreareIfNotContainesAsync(name).ConfigureAwait(false);

            return ObjectMapper.Map<Supplier, SupplierDto>(supplier);
        }
    }
}
