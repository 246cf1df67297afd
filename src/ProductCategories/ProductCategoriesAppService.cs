/*
 * Manages spare-part product categories, which form a tree through ParentId. It offers paged and
 * tree-shaped listing, lookup, create, update, delete, an Excel export, creation of a whole path
 * from a slash-separated name, and a paged list with stock figures. Create and update run under a
 * distributed lock, map the saved entity to a DTO, and start an audit-log write with the
 * serialized DTO; update also refreshes product snapshots. The Excel export skips the class
 * permission and checks a 30-second token that GetDownloadTokenAsync puts in the distributed
 * cache, so a caller fetches a token first.
 */
using AutoMapper.Internal;
using Jalrinix.Abp.Trees;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreRooms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Json;

namespace Jalrinix.SparePartManagement.ProductCategories
{

    [Authorize(SparePartManagementPermissions.ProductCategories.Default)]
    public class ProductCategoriesAppService :
        SparePartManagementAppService,
        IProductCategoriesAppService
    {
        private readonly IAbpDistributedLock _distributedLock;

        /// <summary>
        /// Business type sent with every audit-log entry written by CreateAsync and UpdateAsync.
        /// </summary>
        const string AuditLogBusinessType = "ProductCategory";
        private readonly IDistributedCache<ProductCategoryExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
        private readonly IProductCategoryRepository _productCategoryRepository;
        private readonly IProductCategoryManager _productCategoryManager;
        private readonly IJsonSerializer _jsonSerializer;

        public ProductCategoriesAppService(
            IProductCategoryRepository productCategoryRepository, IProductCategoryManager productCategoryManager,
            IDistributedCache<ProductCategoryExcelDownloadTokenCacheItem, string> excelDownloadTokenCache, IAbpDistributedLock abpDistributedLock, IJsonSerializer jsonSerializer)
        {
            _excelDownloadTokenCache = excelDownloadTokenCache;
            _productCategoryRepository = productCategoryRepository;
            _productCategoryManager = productCategoryManager;
            _distributedLock = abpDistributedLock;
            _jsonSerializer = jsonSerializer;
        }

        /// <summary>
        /// Deletes the ids one at a time, in input order, through DeleteAsync, all inside a single
        /// unit of work so they share one database context. An empty Ids list does nothing.
        /// </summary>
        [Volo.Abp.Uow.UnitOfWork]
        public override async Task DeleteBatchAsync(DeleteBatchDto input)
        {
            foreach (var id in input.Ids)
            {
                await DeleteAsync(id).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Count and page use the same four filters, so TotalCount covers all matches while Items
        /// holds only the requested page.
        /// </summary>
        public virtual async Task<PagedResultDto<ProductCategoryDto>> GetListAsync(GetProductCategoriesInput input)
        {
            var totalCount = await _productCategoryRepository.GetCountAsync(input.FilterText,
                                                input.Name, input.Description, input.IsMustReturned)
                                                .ConfigureAwait(false);
            var items = await _productCategoryRepository.GetListAsync(input.FilterText,
                            input.Name, input.Description, input.IsMustReturned,
                            input.Sorting, input.MaxResultCount, input.SkipCount)
                            .ConfigureAwait(false);

            return new PagedResultDto<ProductCategoryDto>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<ProductCategory>, List<ProductCategoryDto>>(items)
            };
        }

        public virtual async Task<ProductCategoryDto> GetAsync(Guid id)
        {
            return ObjectMapper.Map<ProductCategory, ProductCategoryDto>(
                await _productCategoryRepository.GetAsync(id)
                    .ConfigureAwait(false));
        }

        /// <summary>
        /// Requires the Delete permission in addition to the class-level Default permission.
        /// </summary>
        [Authorize(SparePartManagementPermissions.ProductCategories.Delete)]
        public virtual async Task DeleteAsync(Guid id)
        {
            await _productCategoryRepository.DeleteAsync(id).ConfigureAwait(false);
        }

        [Authorize(SparePartManagementPermissions.ProductCategories.Create)]
        public virtual async Task<ProductCategoryDto> CreateAsync(ProductCategoryCreateDto input)
        {

            // Every create uses the same fixed key, so creates of any categories are serialized
            // across instances. A null handle means the lock could not be taken, and the request
            // throws ApplicationException. await using releases the lock when the method returns.
            await using var handle = await _distributedLock.TryAcquireAsync(nameof(ProductCategory) + ":C");

            if (handle != null)
            {
                var productCategory = await _productCategoryManager.CreateAsync(
                input.Name, input.Description,input.FileIds, input.ParentId, input.Remark,
                input.IsMustReturned, input.Type
            ).ConfigureAwait(false);

                var dto = ObjectMapper.Map<ProductCategory, ProductCategoryDto>(productCategory);

                // The audit task is discarded rather than awaited, so the DTO is returned without
                // waiting for the log write to finish.
                _ = AddAuditLogInfoAsync("新增产品分类", AuditLogBusinessType,
                    productCategory.Id.ToString(), _jsonSerializer.Serialize(dto)).ConfigureAwait(false);

                return dto;
            }
            else
            {
                throw new ApplicationException("正在创建其他产品分类");
            }
        }

        [Authorize(SparePartManagementPermissions.ProductCategories.Edit)]
        public virtual async Task<ProductCategoryDto> UpdateAsync(Guid id, ProductCategoryUpdateDto input)
        {
            // The key includes the id, as ProductCategory:U- followed by the Guid. Only concurrent
            // updates of the same category collide, and different categories can be updated in
            // parallel.
            var lockKey = nameof(ProductCategory) + ":U-" + id;

            await using var handle = await _distributedLock.TryAcquireAsync(lockKey);

            if (handle != null)
            {
                // Unlike the create path, no Type value is passed here.
                var productCategory = await _productCategoryManager.UpdateAsync(
                        id, input.Name, input.Description,input.FileIds, input.ParentId, input.Remark,
                        input.IsMustReturned
                    ).ConfigureAwait(false);

                var dto = ObjectMapper.Map<ProductCategory, ProductCategoryDto>(productCategory);

                _ = AddAuditLogInfoAsync("修改产品分类", AuditLogBusinessType,
                   productCategory.Id.ToString(), _jsonSerializer.Serialize(dto)).ConfigureAwait(false);

                // Awaited: the snapshot refresh shares this unit of work and its database context.
                await SnapShotFromProductHelper.UpdateSnapShotAsync(productCategory.Id).ConfigureAwait(false);

                return dto;
            }
            else
            {
                throw new ApplicationException("正在修改其他分类");
            }

        }

        /// <summary>
        /// AllowAnonymous overrides the class-level permission, so the download token is the only
        /// gate on this export.
        /// </summary>
        [AllowAnonymous]
        public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(ProductCategoryExcelDownloadDto input)
        {
            // A missing entry means the token was never issued or has passed its 30 seconds. It is
            // not removed after use, so it stays valid until it expires.
            var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken);

            if (downloadToken == null || input.DownloadToken != downloadToken.Token)
            {
                throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
            }

            // No sorting or paging arguments are passed, so every matching category goes into the
            // sheet.
            var productCategories = await _productCategoryRepository.GetListAsync(
                input.FilterText,
                                        input.Name, input.Description, input.IsMustReturned);

            var memoryStream = new MemoryStream();
            await MiniExcel.SaveAsAsync(memoryStream, ObjectMapper.Map<List<ProductCategory>, List<ProductCategoryExcelDto>>(productCategories));
            // Rewinds after writing so the caller reads the workbook from its first byte.
            memoryStream.Seek(0, SeekOrigin.Begin);

            return new RemoteStreamContent(memoryStream, "ProductCategories.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }

        public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
        {
            // Format "N" gives 32 hex digits without hyphens, used as both cache key and stored
            // value.
            var token = Guid.NewGuid().ToString("N");

            await _excelDownloadTokenCache.SetAsync(
                token,
                new ProductCategoryExcelDownloadTokenCacheItem { Token = token },
                new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
                });

            return new DownloadTokenResultDto
            {
                Token = token
            };
        }

        /// <summary>
        /// Builds a forest from the categories whose ParentId is null. Of the input, only
        /// LoadChildren and Recursive are read here.
        /// </summary>
        public async Task<ListResultDto<ProductCategoryDto>> GetListAllAsync(GetAllProductCategoriesInput input)
        {
            //获取顶级分类
            var topCategories = await _productCategoryRepository.GetListAsync(x => x.ParentId == null);

            List<ProductCategoryDto> result = new List<ProductCategoryDto>();

            foreach (var productCategory in topCategories)
            {
                var dto = ObjectMapper.Map<ProductCategory, ProductCategoryDto>(productCategory);

                // Compared with true, so a null LoadChildren counts as false and only the top
                // level is returned.
                if (input.LoadChildren == true)
                {
                    dto.Children = await GetChildrenAsync(productCategory.Id, input.Recursive).ConfigureAwait(false);
                }

                // AddIfNotContains skips a DTO already in the result list.
                result.AddIfNotContains(dto);
            }

            return new ListResultDto<ProductCategoryDto>
            {
                Items = result
            };
        }

        /// <summary>
        /// Works depth-first with one repository call per visited node. For A with child B and
        /// grandchild C: the call for A returns [B], recursion on B returns [C], and recursion on C
        /// returns an empty list. That gives A.Children = [B] and B.Children = [C]. With recursive
        /// false, only the first level is loaded, and those items keep their mapped Children.
        /// </summary>
        private async Task<List<ProductCategoryDto>> GetChildrenAsync(Guid parentId, bool recursive = true)
        {
            var list = await _productCategoryRepository.GetChildrenAsync(parentId)
                .ConfigureAwait(false);

            var childDtos = ObjectMapper.Map<List<ProductCategory>, List<ProductCategoryDto>>(list);

            if (recursive)
            {
                foreach (var item in childDtos)
                {
                    item.Children = await GetChildrenAsync(item.Id, recursive).ConfigureAwait(false);
                }
            }

            return childDtos;
        }

        /// <summary>
        /// Splits on '/' and walks the segments, finding or creating each one under the previous.
        /// For "Tools/Hand/Wrench" it resolves Tools at the root, Hand under Tools and Wrench under
        /// Hand, then returns Wrench. Segments are not trimmed or filtered, so "A//B" places an
        /// empty-named category between A and B. A null names throws before any lookup.
        /// </summary>
        public async Task<ProductCategoryDto> CreateByNameAsync(string names)
        {
            var nameList = names.Split("/").ToList();

            ProductCategory current = null;

            for (int i = 0; i < nameList.Count; i++)
            {
                var item = nameList[i];

                // current?.Id is null on the first pass, so the first segment is looked up among
                // root categories.
                current = await CreateByNameAsync(item, current?.Id).ConfigureAwait(false);
            }

            return ObjectMapper.Map<ProductCategory, ProductCategoryDto>(current); 
        }

        /// <summary>
        /// Returns an existing category with this name under the same parent when the repository
        /// finds one, so repeating a known path inserts nothing.
        /// </summary>
        private async Task<ProductCategory> CreateByNameAsync(string name, Guid? parentId = null)
        {
            var pc = await _productCategoryRepository.FindByNameAsync(name, parentId).ConfigureAwait(false);

            if(pc != null)
            {
                return pc;
            }

            // New categories get empty strings, a null argument and ProductCategoryEnum.Finance.
            // They are inserted straight through the repository, not through the manager, the lock
            // or the audit log.
            pc = new ProductCategory(GuidGenerator.Create() , name, "","", "", parentId,"",null, ProductCategoryEnum.Finance);

            TryToSetTenantId(pc);

            return await _productCategoryRepository.InsertAsync(pc).ConfigureAwait(false);
        }

        /// <summary>
        /// 获取带库存的物品分类列表
        /// </summary>
        public async Task<PagedResultDto<ProductCategoryWithStockDto>> GetListWithStockAsync(GetListWithStockRequestDto input)
        {
            // Count and page share the three filters, so TotalCount covers all matches while the
            // page follows Sorting, SkipCount and MaxResultCount.
            var totalCount = await _productCategoryRepository.GetWithStockCountAsync(
                input.Name, input.Description, input.IsMustReturned);

            var items = await _productCategoryRepository.GetListWithStockAsync(
                input.Name, input.Description, input.IsMustReturned,
                input.Sorting, input.MaxResultCount, input.SkipCount);

            // Copies the fields by hand. CurrentStock and ChildCount come already computed from
            // the repository query.
            var dtos = items.Select(item => new ProductCategoryWithStockDto
            {
                Id = item.Id,
                Name = item.Name,
                Description = item.Description,
                ParentId = item.ParentId,
                IsMustReturned = item.IsMustReturned,
                CurrentStock = item.CurrentStock,
                ChildCount = item.ChildCount
            }).ToList();

            return new PagedResultDto<ProductCategoryWithStockDto>
            {
                TotalCount = totalCount,
                Items = dtos
            };
        }
    }

    [Serializable]
    public class ProductCategoryExcelDownloadTokenCacheItem
    {
        public string Token { get; set; }
    }
}
