/*
 * Application service for tags: paged listing filtered by text, name and a usage-count range,
 * lookup, creation, update, single and batch deletion, and a token-gated Excel export. Queries and
 * deletes use the tag repository directly, while create and update go through TagManager, passing
 * the usage count before the name. An export needs a prior GetDownloadTokenAsync call whose token
 * is cached for 30 seconds; GetListAsExcelFileAsync checks it before building the spreadsheet in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement;
using Jalrinix.SparePartManagement.Permissions;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.Tags;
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

namespace Jalrinix.SparePartManagement.Tags
{
    [Authorize(SparePartManagementPermissions.Tags.Default)]
    public class TagsAppService : SparePartManagementAppService, ITagsAppService
    {
        /// <summary>
        /// Token cache shared by GetDownloadTokenAsync, which writes, and GetListAsExcelFileAsync,
        /// which reads.
        /// </summary>
        private readonly IDistributedCache<TagExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
        private readonly ITagRepository _tagRepository;
        private readonly TagManager _tagManager;

        

    public TagsAppService(ITagRepository tagRepository, TagManager tagManager, IDistributedCache<TagExcelDownloadTokenCacheItem, string> excelDownloadTokenCache)
        {
            _excelDownloadTokenCache = excelDownloadTokenCache;
            _tagRepository = tagRepository;
            _tagManager = tagManager;
        }

        /// <summary>
        /// The unit of work spans the whole loop, so one failing delete aborts the batch.
        /// </summary>
        [UnitOfWork]
        [Authorize(SparePartManagementPermissions.Tags.Delete)]
        public override async Task DeleteBatchAsync(DeleteBatchDto input)
        {
            foreach (var id in input.Ids)
            {
                await DeleteAsync(id).ConfigureAwait(false);
            }
        }

        public virtual async Task<PagedResultDto<TagDto>> GetListAsync(GetTagsInput input)
        {
            // UsageCountMin and UsageCountMax bound the usage count, and they go to both the count
            // and the page query so TotalCount matches the filtered set, not just the returned
            // page.
            var totalCount = await _tagRepository.GetCountAsync(input.FilterText, input.Name, input.UsageCountMin, input.UsageCountMax).ConfigureAwait(false);
            var items = await _tagRepository.GetListAsync(input.FilterText, input.Name, input.UsageCountMin, input.UsageCountMax, input.Sorting, input.MaxResultCount, input.SkipCount).ConfigureAwait(false);

            return new PagedResultDto<TagDto>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<Tag>, List<TagDto>>(items)
            };
        }


        public virtual async Task<TagDto> GetAsync(Guid id)
        {
            return ObjectMapper.Map<Tag, TagDto>(await _tagRepository.GetAsync(id).ConfigureAwait(false));
        }

        [Authorize(SparePartManagementPermissions.Tags.Delete)]
        public virtual async Task DeleteAsync(Guid id)
        {
            await _tagRepository.DeleteAsync(id).ConfigureAwait(false);
        }

        [Authorize(SparePartManagementPermissions.Tags.Create)]
        public virtual async Task<TagDto> CreateAsync(TagCreateDto input)
        {
            // Argument order is usage count, then name, the reverse of the DTO mapping order one
            // might expect.
            var tag = await _tagManager.CreateAsync(input.UsageCount, input.Name).ConfigureAwait(false);

            return ObjectMapper.Map<Tag, TagDto>(tag);
        }

        [Authorize(SparePartManagementPermissions.Tags.Edit)]
        public virtual async Task
            <TagDto> UpdateAsync(Guid id, TagUpdateDto input)
        {
            var tag = await _tagManager.UpdateAsync(id, input.UsageCount, input.Name).ConfigureAwait(false);

            return ObjectMapper.Map<Tag, TagDto>(tag);
        }

        /// <summary>
        /// Anonymous access is allowed, so the cached token check below is what guards the export.
        /// </summary>
        [AllowAnonymous]
        public virtual async Task
            <IRemoteStreamContent> GetListAsExcelFileAsync(TagExcelDownloadDto input)
        {
            var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken).ConfigureAwait(false);
            // Null means the token was never issued or has expired after its 30 seconds.
            if (downloadToken == null || input.DownloadToken != downloadToken.Token)
            {
                throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
            }

            // The export ignores paging and includes all matching tags.
            var items = await _tagRepository.GetListAsync(input.FilterText, input.Name, input.UsageCountMin, input.UsageCountMax).ConfigureAwait(false);
            var dto = ObjectMapper.Map<List<Tag>, List<TagExcelDto>>(items);
            var memoryStream = new MemoryStream();
            await MiniExcel.SaveAsAsync(memoryStream, dto).ConfigureAwait(false);
            // Resets the position to zero so the response streams the workbook from its first
            // byte.
            memoryStream.Seek(0, SeekOrigin.Begin);

            return new RemoteStreamContent(memoryStream, "Tags.xlsx",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }


        public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
        {
            var token = Guid.NewGuid().ToString("N");

            // The same string is both key and stored value; the export looks it up by key and then
            // compares the value.
            await _excelDownloadTokenCache.SetAsync(
                token,
                new TagExcelDownloadTokenCacheItem { Token = token },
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
    }
}
