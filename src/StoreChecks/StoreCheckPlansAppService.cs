/*
 * Serves store check plans: filtered pages and single reads, create, edit, delete one or many,
 * publish, stop, and an Excel export. The class needs the default plan permission, and create,
 * edit and delete each need their own permission as well. Create saves the new plan before it may
 * publish it. Edit is allowed only for a ToBePublish plan whose concurrency stamp matches. Stop is
 * allowed only for a Started plan and turns unexpected errors into a user-facing message. The
 * export works like the job export: a token cached for 30 seconds, then an anonymous download that
 * checks it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreRooms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.Uow;

namespace Jalrinix.SparePartManagement.StoreChecks;

/// <summary>
/// Cached value for an export token. The token is also its own key, so a lookup can compare the
/// two.
/// </summary>
[Serializable]
public class StoreCheckPlanExcelDownloadTokenCacheItem
{
    public string Token { get; set; }
}

/// <summary>
/// Every method needs this permission unless it is marked AllowAnonymous. Some methods also demand
/// a narrower permission of their own.
/// </summary>
[Authorize(SparePartManagementPermissions.StoreCheckPlans.Default)]
public class StoreCheckPlansAppService : SparePartManagementAppService, IStoreCheckPlansAppService
{
    /// <summary>
    /// Keyed by token string. Entries expire 30 seconds after GetDownloadTokenAsync stores them.
    /// </summary>
    private readonly IDistributedCache<StoreCheckPlanExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;

    private readonly IStoreCheckPlanRepository _storeCheckPlanRepository;
    private readonly IStoreCheckPlanManager _storeCheckPlanManager;
    private readonly IStoreRoomRepository _storeRoomRepository;

    public StoreCheckPlansAppService(IStoreCheckPlanRepository storeCheckPlanRepository,
        IStoreCheckPlanManager storeCheckPlanManager,
        IDistributedCache<StoreCheckPlanExcelDownloadTokenCacheItem, string> excelDownloadTokenCache,
        IStoreRoomRepository storeRoomRepository)
    {
        _excelDownloadTokenCache = excelDownloadTokenCache;
        _storeCheckPlanRepository = storeCheckPlanRepository;
        _storeCheckPlanManager = storeCheckPlanManager;
        _storeRoomRepository = storeRoomRepository;
    }

    /// <summary>
    /// All deletes share one unit of work, so they commit together, and an exception on any id
    /// stops the unit from completing. An empty Ids list does nothing.
    /// </summary>
    [UnitOfWork]
    public override async Task DeleteBatchAsync(DeleteBatchDto input)
    {
        foreach (var id in input.Ids)
        {
            await DeleteAsync(id).ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     查询
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public virtual async Task<PagedResultDto<StoreCheckPlanDto>> GetListAsync(GetStoreCheckPlansInput input)
    {
        // Same filters as the page query, without sorting or paging, so TotalCount counts every
        // match while Items is one page.
        var totalCount = await
            _storeCheckPlanRepository.GetCountAsync(input.FilterText, input.DateBeginMin, input.DateBeginMax,
                    input.PlanType, input.Status)
                .ConfigureAwait(false);
        var items = await _storeCheckPlanRepository.GetListAsync(
                input.FilterText, input.DateBeginMin, input.DateBeginMax,
                input.PlanType, input.Status, input.Sorting, input.MaxResultCount, input.SkipCount, true)
            .ConfigureAwait(false);

        return new PagedResultDto<StoreCheckPlanDto>
            { TotalCount = totalCount, Items = ObjectMapper.Map<List<StoreCheckPlan>, List<StoreCheckPlanDto>>(items) };
    }

    /// <summary>
    ///     指定ID查询
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public virtual async Task<StoreCheckPlanDto> GetAsync(Guid id)
    {
        var result = await _storeCheckPlanRepository.GetAsync(id).ConfigureAwait(false);
        return ObjectMapper.Map<StoreCheckPlan, StoreCheckPlanDto>(result);
    }

    [Authorize(SparePartManagementPermissions.StoreCheckPlans.Delete)]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _storeCheckPlanRepository.DeleteAsync(id).ConfigureAwait(false);
    }

    /// <summary>
    ///     新建数据
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [UnitOfWork]
    [Authorize(SparePartManagementPermissions.StoreCheckPlans.Create)]
    public virtual async Task<StoreCheckPlanDto> CreateAsync(StoreCheckPlanCreateDto input)
    {
        // The manager builds the plan from the input fields, including schedule, period and items.
        var plan = await _storeCheckPlanManager.CreateAsync(input.Name, input.DateBegin, input.DateEnd, input.PlanType,
                input.Cron, input.ScheduleDisplay, input.PeriodDay, input.PeriodHour, input.Items,
                input.AuditCheckFormIsNecessary, input.WorkflowKey, input.Description)
            .ConfigureAwait(false);
        // PublishAsync receives only plan.Id. The plan is flushed first so that a lookup by that
        // id can find it inside the same unit of work.
        await CurrentUnitOfWork.SaveChangesAsync().ConfigureAwait(false);
        if (input.StartNow)
        {
            // The returned DTO is mapped from the plan instance created above and is not reloaded
            // after publishing.
            await _storeCheckPlanManager.PublishAsync(plan.Id).ConfigureAwait(false);
        }

        return ObjectMapper.Map<StoreCheckPlan, StoreCheckPlanDto>(plan);
    }

    /// <summary>
    ///     修改数据
    /// </summary>
    /// <param name="id"></param>
    /// <param name="input"></param>
    /// <returns></returns>
    [Authorize(SparePartManagementPermissions.StoreCheckPlans.Edit)]
    public virtual async Task<StoreCheckPlanDto> UpdateAsync(Guid id, StoreCheckPlanUpdateDto input)
    {
        // The stamp is checked before the status, so a stale edit gets the concurrency message
        // even if the plan was also published.
        var oldPlan = await _storeCheckPlanRepository.GetAsync(id).ConfigureAwait(false);
        if (oldPlan.ConcurrencyStamp != input.ConcurrencyStamp)
        {
            throw new UserFriendlyException(L["ConcurrencyStampIsNotMatch"],
                logLevel: LogLevel.Warning);
        }

        // Once a plan leaves ToBePublish, edits are rejected with a warning-level, user-facing
        // error.
        if (oldPlan.Status != StoreCheckPlanStatus.ToBePublish)
        {
            throw new UserFriendlyException(L["TheOperationIsNotAllowed"],
                logLevel: LogLevel.Warning);
        }

        // The input stamp is passed again to the manager along with every editable field.
        var plan = await _storeCheckPlanManager.UpdateAsync(id, input.Name, input.DateBegin, input.DateEnd,
                input.PlanType,
                input.Cron, input.ScheduleDisplay, input.PeriodDay, input.PeriodHour, input.Items,
                input.AuditCheckFormIsNecessary, input.WorkflowKey, input.Description, input.ConcurrencyStamp)
            .ConfigureAwait(false);
        return ObjectMapper.Map<StoreCheckPlan, StoreCheckPlanDto>(plan);
    }

    /// <summary>
    /// Overrides the class permission, so only the cached token guards this download.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(StoreCheckPlanExcelDownloadDto input)
    {
        var cacheItem =
            await _excelDownloadTokenCache.GetAsync(input.DownloadToken).ConfigureAwait(false);
        // Fails for an unknown or expired token. The entry is not removed, so the token works
        // repeatedly until its 30 seconds pass.
        if (cacheItem == null || input.DownloadToken != cacheItem.Token)
        {
            throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // Null sorting, int.MaxValue rows and skip 0 load every filtered plan into memory.
        var items = await _storeCheckPlanRepository.GetListAsync(
                input.FilterText, input.DateBeginMin, input.DateBeginMax,
                input.PlanType, input.Status, null, int.MaxValue, 0, false)
            .ConfigureAwait(false);

        //手动选择一些列
        var memoryStream = new MemoryStream();
        // One spreadsheet row is written per mapped export DTO.
        await MiniExcel.SaveAsAsync(memoryStream,
                ObjectMapper.Map<List<StoreCheckPlan>, List<StoreCheckPlanExcelDto>>(items))
            .ConfigureAwait(false);
        // Rewinds so the reader starts at byte 0 instead of getting an empty file.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(memoryStream, "StoreCheckPlans.xlsx",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Needs the default plan permission from the class attribute, unlike the anonymous download it
    /// enables.
    /// </summary>
    public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // The "N" format gives 32 hex digits without hyphens.
        var token = Guid.NewGuid().ToString("N");

        await _excelDownloadTokenCache.SetAsync(
            token,
            new StoreCheckPlanExcelDownloadTokenCacheItem { Token = token },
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
    /// Runs inside a unit of work, so changes from the manager's stop commit together.
    /// </summary>
    [UnitOfWork]
    public async Task StopAsync(StoreCheckPlanStopInput input)
    {
        try
        {
            var plan = await _storeCheckPlanRepository.GetAsync(input.Id).ConfigureAwait(false);
            // Only a Started plan may be stopped. Any other status throws a warning-level,
            // user-facing error inside the try block.
            if (plan.Status != StoreCheckPlanStatus.Started)
            {
                throw new UserFriendlyException(L["TheOperationIsNotAllowed"],
                    logLevel: LogLevel.Warning);
            }

            // The CancellAllJob flag from the input is forwarded to the manager with the plan id.
            await _storeCheckPlanManager.StopAsync(input.Id, input.CancellAllJob).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // A user-facing error, such as the status check above, is rethrown as is with its own
            // message.
            if (e is UserFriendlyException)
            {
                throw;
            }

            // Any other error becomes a user-facing warning that keeps only the original message
            // text, for example "Failed to stop X" for an exception with message "X".
            throw new UserFriendlyException("Failed to stop " + e.Message,
                logLevel: LogLevel.Warning);
        }
    }

    /// <summary>
    /// Makes no status check of its own before publishing, unlike StopAsync, and needs only the
    /// class-level permission.
    /// </summary>
    public async Task PublishAsync(Guid id)
    {
        await _storeCheckPlanManager.PublishAsync(id).ConfigureAwait(false);
    }
}
