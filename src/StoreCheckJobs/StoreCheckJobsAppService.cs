/*
 * Serves store check jobs: a filtered page of jobs or one job by id, both mapped to DTOs, plus
 * cancelling a job and an Excel export of the job list. The export takes two calls.
 * GetDownloadTokenAsync caches a random token for 30 seconds. GetListAsExcelFileAsync allows
 * anonymous callers but serves the file only while that token is still cached, and it writes every
 * matching job into an in-memory xlsx. Cancelling is handed to the job manager only while the job
 * is awaiting first-level audit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.StoreCheckJobs;

/// <summary>
/// Cached value for an export token. The token is also the cache key, so a lookup can compare the
/// stored value with the requested one.
/// </summary>
[Serializable]
public class StoreCheckJobExcelDownloadTokenCacheItem
{
    public string Token { get; set; }
}

[Authorize]
public class StoreCheckJobsAppService : SparePartManagementAppService, IStoreCheckJobsAppService
{
    /// <summary>
    /// Keyed by the token string. Each entry expires 30 seconds after GetDownloadTokenAsync writes
    /// it.
    /// </summary>
    private readonly IDistributedCache<StoreCheckJobExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;

    private readonly IStoreCheckJobRepository _storeCheckJobRepository;
    private readonly IStoreCheckJobManager _storeCheckJobManager;

    public StoreCheckJobsAppService(IStoreCheckJobRepository storeCheckJobRepository,
        IStoreCheckJobManager storeCheckJobManager,
        IDistributedCache<StoreCheckJobExcelDownloadTokenCacheItem, string> excelDownloadTokenCache)
    {
        _excelDownloadTokenCache = excelDownloadTokenCache;
        _storeCheckJobRepository = storeCheckJobRepository;
        _storeCheckJobManager = storeCheckJobManager;
    }

    /// <summary>
    ///     查询
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public virtual async Task<PagedResultDto<StoreCheckJobDto>> GetListAsync(GetStoreCheckJobsInput input)
    {
        // The count uses the same filters as the page query but no sorting or paging. TotalCount
        // is the full number of matches, while Items holds at most MaxResultCount rows starting at
        // SkipCount.
        var totalCount = await
            _storeCheckJobRepository.GetCountAsync(input.FilterText, input.PlanId, input.RoomId, input.DateBeginMin,
                    input.DateBeginMax, input.DateEndMin, input.DateEndMax, input.Status, input.Expired)
                .ConfigureAwait(false);
        // Passes true as the last argument, where the export below passes false.
        var items = await _storeCheckJobRepository.GetListAsync(
                input.FilterText, input.PlanId, input.RoomId, input.DateBeginMin,
                input.DateBeginMax, input.DateEndMin, input.DateEndMax, input.Status, input.Expired, input.Sorting,
                input.MaxResultCount, input.SkipCount, true)
            .ConfigureAwait(false);

        return new PagedResultDto<StoreCheckJobDto>
            { TotalCount = totalCount, Items = ObjectMapper.Map<List<StoreCheckJob>, List<StoreCheckJobDto>>(items) };
    }

    /// <summary>
    ///     指定ID查询
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public virtual async Task<StoreCheckJobDto> GetAsync(Guid id)
    {
        var result = await _storeCheckJobRepository.GetAsync(id).ConfigureAwait(false);
        return ObjectMapper.Map<StoreCheckJob, StoreCheckJobDto>(result);
    }

    /// <summary>
    /// Overrides the class-level Authorize attribute, so the cached token is the only check on this
    /// call.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(StoreCheckJobExcelDownloadDto input)
    {
        var cacheItem =
            await _excelDownloadTokenCache.GetAsync(input.DownloadToken).ConfigureAwait(false);
        // Fails for a token that was never issued or is older than 30 seconds. The entry is not
        // removed here, so one token can be used for several downloads until it expires.
        if (cacheItem == null || input.DownloadToken != cacheItem.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // Passes null for the expired filter and the sorting, with int.MaxValue rows and skip 0.
        // The whole filtered set is loaded at once.
        var items = await _storeCheckJobRepository.GetListAsync(
                input.FilterText, input.PlanId, input.RoomId, input.DateBeginMin,
                input.DateBeginMax, input.DateEndMin, input.DateEndMax, input.Status, null, null,
                int.MaxValue, 0, false)
            .ConfigureAwait(false);

        //手动选择一些列
        var memoryStream = new MemoryStream();
        // MiniExcel writes one row per mapped export DTO into the memory stream.
        await MiniExcel.SaveAsAsync(memoryStream,
                ObjectMapper.Map<List<StoreCheckJob>, List<StoreCheckJobExcelDto>>(items))
            .ConfigureAwait(false);
        // Rewinds the stream after writing. Without this, reading would start at the end and
        // return an empty file.
        memoryStream.Seek(0, SeekOrigin.Begin);

        // The stream is not disposed here. It is passed on inside the returned content.
        return new RemoteStreamContent(memoryStream, "StoreCheckJobs.xlsx",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Needs an authenticated caller through the class attribute, unlike the anonymous download
    /// that consumes the token.
    /// </summary>
    public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // The "N" format gives 32 hex digits with no hyphens, so the token is safe to use as a
        // query value.
        var token = Guid.NewGuid().ToString("N");

        await _excelDownloadTokenCache.SetAsync(
            token,
            new StoreCheckJobExcelDownloadTokenCacheItem { Token = token },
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


    public async Task CancelAsync(CancellJobInput input)
    {
        var job = await _storeCheckJobRepository.GetAsync(input.JobId).ConfigureAwait(false);
        // Only a job in AuditingFirstLevel may be cancelled. Any other status raises a
        // warning-level, user-facing error before the manager is called.
        if (job.Status != StoreCheckJobStatus.AuditingFirstLevel)
        {
            throw new UserFriendlyException(L["TheOperationIsNotAllowed"],
                logLevel: LogLevel.Warning);
        }

        // The remark from the input is forwarded unchanged with the loaded job entity.
        await _storeCheckJobManager.CancelAsync(job, input.Remark).ConfigureAwait(false);
    }
}
