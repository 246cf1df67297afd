/*
 * Application service for store-check forms, covering lists, counts, details, creation, editing,
 * submission, cancellation, product and item queries, and Excel export. Creation validates the job
 * and the user's right to check the room. If no products are given, it fills the product list from
 * the room, then builds the form or forms through the manager and links them to their job and
 * plan. Updates merge an item tree into the loaded form and may submit it. Reads map entities to
 * DTOs and add a per-user "checkable" flag. Three distributed caches are shared: list counts,
 * user-room checkability, and short-lived Excel download tokens.
 */
using DataPipeline.Application.Contracts.OrgaizationUnits;

using Jalrinix.AbpExtensions.EpPlus;
using Jalrinix.AbpExtensions.Users.Extensions;
using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.AbpFlowable.ProcessInstances.Dtos;
using Jalrinix.SparePartManagement.BusinessLinking;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreCheckJobs;
using Jalrinix.SparePartManagement.StoreChecks;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.Utility;

using Jalrizo.Shared.Identity.Users;

using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Json;
using Volo.Abp.Threading;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Jalrinix.SparePartManagement.StoreCheckForms
{
    [Authorize(SparePartManagementPermissions.StoreCheckForms.Default)]
    public partial class StoreCheckFormsAppService(
        IJsonSerializer jsonSerializer,
        IStoreCheckFormRepository storeCheckFormRepository,
        IStoreCheckFormManager storeCheckFormManager,
        IStoreRoomRepository storeRoomRepository,
        IStoreCheckJobRepository storeCheckJobRepository,
        IStoreCheckPlanRepository storeCheckPlanRepository,
        IBusinessLinkManager businessLinkManager,
        IStoreRoomAreaRepository storeRoomAreaRepository,
        IDistributedCache<StoreCheckFormExcelDownloadTokenCacheItem, string> excelDownloadTokenCache,
        IStoreCheckFormItemRepository storeCheckFormItemRepository,
        IProductRepository productRepository,
        IDistributedCache<UserCheckableForRoomCache> userCheckableCache,
        IDistributedCache<CheckFormCountCacheItem> checkFormCountCache,
        IRepository<ProductSku> productSkuRepository)
        : SparePartManagementAppService, IStoreCheckFormsAppService, IDeleteBatchSupportted
    {
        /// <summary>
        /// Holds total counts computed by GetCountAsync for 10 seconds, keyed by the serialized
        /// filter plus the user id.
        /// </summary>
        protected IDistributedCache<CheckFormCountCacheItem> CheckFormCountCache { get; } = checkFormCountCache;

        /// <summary>
        /// Download tokens written by GetDownloadTokenAsync and read by both Excel export methods,
        /// keyed by the token string itself.
        /// </summary>
        private readonly IDistributedCache<StoreCheckFormExcelDownloadTokenCacheItem, string>
            _excelDownloadTokenCache = excelDownloadTokenCache;

        /// <summary>
        /// Per user and room result of the organization-unit membership check, read and written
        /// only by UserIsCheckableForRoomAsync.
        /// </summary>
        protected IDistributedCache<UserCheckableForRoomCache> UserCheckableCache { get; } = userCheckableCache;

        private readonly IStoreCheckFormRepository _storeCheckFormRepository = storeCheckFormRepository;
        private readonly IStoreCheckFormManager _storeCheckFormManager = storeCheckFormManager;

        private readonly IStoreRoomRepository
            _storeRoomRepository = storeRoomRepository;

        private readonly IStoreRoomAreaRepository _storeRoomAreaRepository = storeRoomAreaRepository;
        private readonly IStoreCheckJobRepository _storeCheckJobRepository = storeCheckJobRepository;
        private readonly IStoreCheckPlanRepository _storeCheckPlanRepository = storeCheckPlanRepository;
        private readonly IStoreCheckFormItemRepository _storeCheckFormItemRepository = storeCheckFormItemRepository;

        private readonly IProductRepository
            _productRepository = productRepository;

        private readonly IBusinessLinkManager _businessLinkManager = businessLinkManager;
        private readonly IJsonSerializer _jsonSerializer = jsonSerializer;
        private readonly IRepository<ProductSku> _productSkuRepository = productSkuRepository;

        /// <summary>
        /// Resolved on first use; it is needed only when a query asks for forms awaiting the
        /// current user's audit.
        /// </summary>
        private IProcessInstanceAppService _processInstanceAppService =>
            LazyServiceProvider.LazyGetRequiredService<IProcessInstanceAppService>();

        private IIdentityUserHelper _identityUserHelper =>
            LazyServiceProvider.LazyGetRequiredService<IIdentityUserHelper>();

        /// <summary>
        /// Resolved on first use; UserIsCheckableForRoomAsync uses it to test whether a user
        /// belongs to a room's organization unit.
        /// </summary>
        protected IHdOrganizationUnitLookupAppService
            _organizationUnitLookupAppService => LazyServiceProvider.LazyGetRequiredService<IHdOrganizationUnitLookupAppService>();

        /// <summary>
        /// Cancels the forms one by one through DeleteAsync inside one unit of work. The first form
        /// that is not Draft or ReCheck throws, which ends the loop, and the exception keeps the
        /// unit of work from completing.
        /// </summary>
        [UnitOfWork]
        public override async Task DeleteBatchAsync(DeleteBatchDto input)
        {
            foreach (var id in input.Ids)
                await DeleteAsync(id).ConfigureAwait(false);
        }

        /// <summary>
        /// Count for the list filter. It is cached for 10 seconds, so forms created or cancelled in
        /// that window may not change the number returned.
        /// </summary>
        public virtual async Task<long> GetCountAsync(GetStoreCheckFormsInput input)
        {
            // The whole filter input is serialized and the current user's id appended as the cache
            // key. Any field that differs, including paging or sorting, gives a separate entry.
            var cacheKey = _jsonSerializer.Serialize(input) + CurrentUser.Id;
            var count = await CheckFormCountCache.GetOrAddAsync(cacheKey,
                    async () =>
                    {
                        List<Guid>? ids = null;
                        // With OnlyMyAuditing set, the count is limited to the ids from the audit
                        // process; otherwise ids stays null and is passed to the repository as
                        // null.
                        if (input.OnlyMyAuditing) ids = await GetMyAuditingCheckFormIdsAsync(input).ConfigureAwait(false);
                        var totalCount = await _storeCheckFormRepository.GetCountAsync(input.FilterText,
                                input.RoomId, input.PlanId, input.JobId, input.UserId, input.UserName, input.Status,
                                ids)
                            .ConfigureAwait(false);

                        return new CheckFormCountCacheItem { Value = totalCount };
                    }
                    , () => new()
                    {
                        AbsoluteExpirationRelativeToNow =
                            TimeSpan.FromSeconds(10)
                    })
                .ConfigureAwait(false);

            // The factory always returns an item, so the cached value is read without a null
            // check.
            return count!.Value;
        }

        /// <summary>
        /// Asks the process-instance service for business ids of "SparePartManagement.Check"
        /// processes that are awaiting the current user's audit.
        /// </summary>
        private async Task<List<Guid>> GetMyAuditingCheckFormIdsAsync(GetStoreCheckFormsInput input)
        {
            return await _processInstanceAppService.GetAuditingBusinessIdListAsync(new GetAuditingProcessInstanceListDto()
            {
                BusinessType = "SparePartManagement.Check",
                UserId = CurrentUser.GetId(),
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the same filter twice, once for the uncached total and once for the page. It then
        /// maps every form through CustomMapToDtoAsync, which may load each form's room and query
        /// checkability.
        /// </summary>
        public virtual async Task<PagedResultDto<StoreCheckFormDto>> GetListAsync(
            GetStoreCheckFormsInput input)
        {
            List<Guid>? ids = null;
            if (input.OnlyMyAuditing) ids = await GetMyAuditingCheckFormIdsAsync(input).ConfigureAwait(false);
            var totalCount = await _storeCheckFormRepository.GetCountAsync(input.FilterText, input.RoomId, input.PlanId,
                    input.JobId, input.UserId, input.UserName, input.Status, ids)
                .ConfigureAwait(false);
            var entities = await _storeCheckFormRepository.GetListAsync(input.FilterText, input.RoomId, input.PlanId,
                    input.JobId, input.UserId, input.UserName, input.Status, ids, input.Sorting, input.MaxResultCount,
                    input.SkipCount, input.IncludeDetails)
                .ConfigureAwait(false);
            return new PagedResultDto<StoreCheckFormDto>
            { TotalCount = totalCount, Items = await CustomMapToDtosAsync(entities).ConfigureAwait(false) };
        }

        /// <summary>
        /// Loads Plan, Job, Room and the Users collection explicitly before mapping, so the DTO
        /// carries those navigation values.
        /// </summary>
        public virtual async Task<StoreCheckFormDto> GetAsync(Guid id)
        {
            var entity = await _storeCheckFormRepository.GetAsync(id).ConfigureAwait(false);
            await _storeCheckFormRepository.EnsurePropertyLoadedAsync(entity, x => x.Plan).ConfigureAwait(false);
            await _storeCheckFormRepository.EnsurePropertyLoadedAsync(entity, x => x.Job)
                .ConfigureAwait(false);
            await _storeCheckFormRepository.EnsurePropertyLoadedAsync(entity, x => x.Room)
                .ConfigureAwait(false);
            await _storeCheckFormRepository.EnsureCollectionLoadedAsync(entity, x => x.Users).ConfigureAwait(false);
            return await CustomMapToDtoAsync(entity).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps the forms one at a time, awaiting each one, so the result keeps the repository's
        /// order.
        /// </summary>
        private async Task<List<StoreCheckFormDto>> CustomMapToDtosAsync(
            List<StoreCheckForm> entities)
        {
            var result = new List<StoreCheckFormDto>();
            foreach (var entity in entities)
            {
                result.Add(await CustomMapToDtoAsync(entity).ConfigureAwait(false));
            }

            return result;
        }

        /// <summary>
        /// Maps the entity, then enriches the product of each mapped item through ProductMapHelper.
        /// CheckabledCurrentUser is computed only for Draft or ReCheck forms, with a signed-in user
        /// and a room id. In every other case the flag keeps whatever the object mapper gave it.
        /// </summary>
        private async Task<StoreCheckFormDto> CustomMapToDtoAsync(StoreCheckForm entity)
        {
            var dto = ObjectMapper.Map<StoreCheckForm, StoreCheckFormDto>(entity);
            var productMapHelper = LazyServiceProvider.LazyGetRequiredService<ProductMapHelper>();
            if (!dto.Items.IsNullOrEmpty())
            {
                foreach (var item in dto.Items)
                {
                    if (item.Product != null) await productMapHelper.MapAsync(item.Product).ConfigureAwait(false);
                }
            }

            //如果当前人员已经盘在此盘点任务单里面，检查是否可以对此盘点单进行盘点
            if (entity.Status == StoreCheckFormStatus.Draft || entity.Status == StoreCheckFormStatus.ReCheck)
                if (CurrentUser.Id != null)
                    if (entity.RoomId.HasValue)
                    {
                        // The room is loaded here when the caller did not include it, because the
                        // checkability test needs the room's organization unit.
                        if (entity.Room == null)
                        {
                            await _storeCheckFormRepository.EnsurePropertyLoadedAsync(entity, x => x.Room)
                                .ConfigureAwait(false);
                        }

                        dto.CheckabledCurrentUser = await UserIsCheckableForRoomAsync(CurrentUser.GetId(),
                            entity.Room).ConfigureAwait(false);
                    }

            return dto;
        }

        /// <summary>
        /// Soft cancel: the form is set to Canceled and updated rather than removed. Only Draft and
        /// ReCheck forms qualify.
        /// </summary>
        [Authorize(SparePartManagementPermissions.StoreCheckForms.Delete)]
        [UnitOfWork]
        public virtual async Task DeleteAsync(Guid id)
        {
            var entity = await _storeCheckFormRepository.GetAsync(id).ConfigureAwait(false);
            if (entity.Status != StoreCheckFormStatus.Draft && entity.Status != StoreCheckFormStatus.ReCheck)
                throw new UserFriendlyException("只能删除草稿状态的盘点单！");
            entity.SetStatus(StoreCheckFormStatus.Canceled);
            await _storeCheckFormRepository.UpdateAsync(entity).ConfigureAwait(false);
        }

        /// <summary>
        /// Guard used by create, update and IsCheckableAsync. A missing room raises business error
        /// SparePartManagement:00009 with the room id. A user without rights raises the localized
        /// StoreRoomNotAllowToCheck message.
        /// </summary>
        private async Task CheckCheckFormIsCanBeCheckAsync(Guid roomId)
        {
            var room = await _storeRoomRepository.FindAsync(roomId).ConfigureAwait(false);
            if (room == null) throw new BusinessException("SparePartManagement:00009")
                .WithData("RoomId", roomId);
            var checkabled = await UserIsCheckableForRoomAsync(CurrentUser.GetId(), room).ConfigureAwait(false);
            if (!checkabled)
                throw new UserFriendlyException(L["StoreRoomNotAllowToCheck", roomId, CurrentUser.GetId()]);
        }

        /// <summary>
        /// The result is true only when the room has an organization unit and the lookup confirms
        /// the user is in it; rooms without a unit are never checkable. The key joins both ids in
        /// "N" format, so one user and one room give one entry.
        /// </summary>
        private async Task<bool> UserIsCheckableForRoomAsync(Guid userId, StoreRoom room)
        {
            var cacheKey = $"{userId:N}-{room.Id:N}";
            var cacheItem = await UserCheckableCache.GetOrAddAsync(cacheKey, async () =>
                {
                    var checkabled = false;
                    if (room.OrganizationUnitId != null)
                        if (await _organizationUnitLookupAppService.CheckUserIsInOrganizationUnitsAsync(userId,
                            new List<Guid> { room.OrganizationUnitId.Value }, true).ConfigureAwait(false)) checkabled = true;
                    return new UserCheckableForRoomCache
                    {
                        UserId = userId,
                        RoomId = room.Id,
                        Checkabled = checkabled
                    };
                }
                , () => new DistributedCacheEntryOptions
                {
                    SlidingExpiration = TimeSpan.FromSeconds(20),
                }).ConfigureAwait(false);
            // Refreshing resets the 20-second sliding window. An entry read at least every 20
            // seconds therefore stays cached, and a membership change shows only after reads pause
            // for 20 seconds.
            await UserCheckableCache.RefreshAsync(cacheKey).ConfigureAwait(false);
            return cacheItem.Checkabled;
        }

        /// <summary>
        /// Steps run in this order: job validation, which may fill PlanId and marks the job
        /// InProgress; then the room permission check; then product selection; then persistence and
        /// business links.
        /// </summary>
        [UnitOfWork]
        [Authorize(SparePartManagementPermissions.StoreCheckForms.Create)]
        public virtual async Task<StoreCheckFormDto> CreateAsync(StoreCheckFormCreateDto input)
        {
            await CheckCheckJobAsync(input).ConfigureAwait(false);
            await CheckCheckFormIsCanBeCheckAsync(input.RoomId).ConfigureAwait(false);
            var checkWholeRoom = false;
            //没有添加产品需要盘点的情况下
            if (input.Products.IsNullOrEmpty())
            {
                // The room's product count is used as the page size, so the one list call returns
                // every product in the room.
                var count = await _productRepository.GetCountInRoomAsync(input.RoomId)
                    .ConfigureAwait(false);

                var results = await _productRepository.GetListInRoomAsync(input.RoomId, null, count).ConfigureAwait(false);

                // Sort follows list order; three products get Sort 0, 1 and 2.
                input.Products = results
                    .Select((x, index) => new StoreCheckFormProductCreateDto
                    {
                        ProductId = x.Id, Sort = index
                    }).ToList();
                checkWholeRoom = true;
            }

            // CheckBegin defaults to the current clock time when the input leaves it empty.
            var storeCheckForm =
                _storeCheckFormManager.Create(input.RoomId, CurrentUser.GetId(), CurrentUser.UserName, input.PlanId, input.JobId, true, input.Remark, input.Title, input.CheckBegin ?? Clock.Now, input.CheckEnd);

            TryToSetTenantId(storeCheckForm);
            // Explicit products: they are added to the single form, it is persisted through the
            // manager, and it is linked to its job and plan.
            if (!checkWholeRoom)
            {
                foreach (var product in input.Products) storeCheckForm.AddProduct(product.ProductId, product.Sort);
                storeCheckForm = await _storeCheckFormManager.CreateAsync(storeCheckForm).ConfigureAwait(false);
                await CreateBusinessLinkAsync(storeCheckForm).ConfigureAwait(false);
            }
            else
            {
                // Whole room: the manager creates the forms from the template form, and each form
                // it returns gets its own business links.
                foreach (var form in await _storeCheckFormManager.CreateCheckFormsByRoomAsync(input.RoomId,
                            storeCheckForm)
                        .ConfigureAwait(false))
                {
                    await CreateBusinessLinkAsync(form).ConfigureAwait(false);
                }
            }

            // The DTO is mapped from the form in storeCheckForm. On the whole-room path this is
            // the template built at 278, not one of the forms the manager returned.
            return ObjectMapper.Map<StoreCheckForm, StoreCheckFormDto>(storeCheckForm);
        }

        /// <summary>
        /// Does nothing when no job is given. Otherwise the job must exist and must not already be
        /// InProgress, so a running job cannot start another form.
        /// </summary>
        private async Task CheckCheckJobAsync(StoreCheckFormCreateDto input)
        {
            if (input.JobId != null)
            {
                var job = await _storeCheckJobRepository.FindAsync(input.JobId.Value).ConfigureAwait(false);
                if (job == null)
                    throw new UserFriendlyException(
                        $"盘点任务{input.JobId.Value}不存在");
                // Takes the job's plan only when the caller sent no plan.
                input.PlanId ??= job.PlanId;

                if (job.Status == StoreCheckJobStatus.InProgress)
                {
                    throw new BusinessException("盘点任务正在执行中，不能发起新的盘点单！");
                }

                // The new status is not saved here. It is written only if the job entity is
                // tracked and the unit of work saves changes.
                job.Status = StoreCheckJobStatus.InProgress;
            }
        }

        /// <summary>
        /// Builds an item tree recursively. Each item is created with NewNum cleared to mark it not
        /// yet counted and gets a user record, and children receive their parent's new id.
        /// </summary>
        private void SetCheckFormItem(List<StoreCheckFormItemCreateDto> items, StoreCheckForm storeCheckForm,
            Guid? parentId = null)
        {
            foreach (var item in items)
            {
                var formItem = CreateCheckFormItem(storeCheckForm, item, parentId);
                formItem.NewNum = null;
                AddCheckFormUser(storeCheckForm, formItem);
                if (!item.Children.IsNullOrEmpty()) SetCheckFormItem(item.Children, storeCheckForm, formItem.Id);
            }
        }

        /// <summary>
        /// Links the form to its job and its plan, labelled with the form's Batch and the job title
        /// or plan name. A missing job or plan is skipped without error.
        /// </summary>
        private async Task CreateBusinessLinkAsync(StoreCheckForm form)
        {
            if (form.JobId != null)
            {
                var job = await _storeCheckJobRepository.FindAsync(form.JobId.Value).ConfigureAwait(false);
                if (job != null)
                    await _businessLinkManager.CreateAsync(form.Id.ToString(), BusinessLinkBusinessType.CheckForm,
                        job.Id.ToString(), BusinessLinkBusinessType.StoreCheckJob, form.Batch,
                        job.Title, tenantId: form.TenantId).ConfigureAwait(false);
            }

            if (form.PlanId != null)
            {
                var plan = await _storeCheckPlanRepository.FindAsync(form.PlanId.Value).ConfigureAwait(false);
                if (plan != null)
                    await _businessLinkManager.CreateAsync(form.Id.ToString(), BusinessLinkBusinessType.CheckForm,
                        plan.Id.ToString(), BusinessLinkBusinessType.StoreCheckPlan, form.Batch,
                        plan.Name, tenantId: form.TenantId).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Creates an item stamped with the current user and time, under the given form. A shelf id
        /// is required. The room comes from the form; when the form has none, the store room area
        /// is found by shelf id, blocking synchronously on the async lookup.
        /// </summary>
        [UnitOfWork]
        private StoreCheckFormItem CreateCheckFormItem(StoreCheckForm storeCheckForm,
            StoreCheckFormItemCreateDto item, Guid? parentId = null)
        {
            var itemEntity = ObjectMapper.Map<StoreCheckFormItemCreateDto, StoreCheckFormItem>(item);
            TryToSetId(itemEntity);
            itemEntity.UserId = CurrentUser.GetId();
            itemEntity.UserName = CurrentUser.GetFullName();
            itemEntity.CheckTime = Clock.Now;
            itemEntity.FormId = storeCheckForm.Id;
            if (!itemEntity.ShelfId.HasValue) throw new UserFriendlyException("必须知道库位！");
            if (storeCheckForm.RoomId != null)
                itemEntity.RoomId = storeCheckForm.RoomId!.Value;
            else
            {
                var area = AsyncHelper.RunSync(() =>
                    _storeRoomAreaRepository.FindAsync(itemEntity.ShelfId.Value));
                if (area == null) throw new UserFriendlyException($"库位{itemEntity.ShelfId}没有找到");
                itemEntity.RoomId = area.RoomId;
            }

            itemEntity.SetParentId(parentId);

            // AddIfNotContains adds the item only if the collection does not already contain an
            // equal one.
            storeCheckForm.Items.AddIfNotContains(itemEntity);
            return itemEntity;
        }

        /// <summary>
        /// Overwrites the mapped fields, then restamps the user, check time and parent, so the last
        /// editor is recorded on each item.
        /// </summary>
        private void UpdateCheckFormItem(StoreCheckFormItemUpdateDto item, StoreCheckFormItem itemEntity,
            Guid? parentId = null)
        {
            ObjectMapper.Map(item, itemEntity);
            itemEntity.UserId = CurrentUser.GetId();
            itemEntity.UserName = CurrentUser.GetFullName();
            itemEntity.CheckTime = Clock.Now;
            itemEntity.SetParentId(parentId);
        }

        /// <summary>
        /// Records who touched an item and when. A new record with a fresh id is built on every
        /// call.
        /// </summary>
        private void AddCheckFormUser(StoreCheckForm entity, StoreCheckFormItem itemEntity)
        {
            var user = new StoreCheckFormUser(GuidGenerator.Create(), itemEntity.FormId, itemEntity.Id,
                itemEntity.UserId, itemEntity.CheckTime, itemEntity.UserName);
            entity.Users.AddIfNotContains(user);
        }

        /// <summary>
        /// The Submit permission is required only when IsDraft is false. The user must be allowed
        /// on the requested room. When the form's stored room differs from the requested one, the
        /// user must also be allowed on the stored room.
        /// </summary>
        [Authorize(SparePartManagementPermissions.StoreCheckForms.Edit)]
        public virtual async Task<StoreCheckFormDto> UpdateAsync(Guid id, StoreCheckFormUpdateDto input)
        {
            if (!input.IsDraft) await CheckPolicyAsync(SparePartManagementPermissions.StoreCheckForms.Submit).ConfigureAwait(false);
            await CheckCheckFormIsCanBeCheckAsync(input.RoomId).ConfigureAwait(false);
            var entity = await _storeCheckFormRepository.GetAsync(id).ConfigureAwait(false);
            if (entity.RoomId.HasValue && entity.RoomId.Value != input.RoomId)
                await CheckCheckFormIsCanBeCheckAsync(entity.RoomId.Value).ConfigureAwait(false);
            // Status is checked only after the room checks, and before any change is made to the
            // entity.
            CheckCheckFormStatus(entity);
            // Items and Products must be loaded before the merge and the product cancellations,
            // which search these collections.
            await _storeCheckFormRepository.EnsureCollectionLoadedAsync(entity, x => x.Items).ConfigureAwait(false);
            await _storeCheckFormRepository.EnsureCollectionLoadedAsync(entity, x => x.Products).ConfigureAwait(false);
            // Removed products are cancelled before the input is mapped onto the form.
            if (!input.DeletedProducts.IsNullOrEmpty())
                foreach (var productId in input.DeletedProducts)
                    entity.CancelProduct(productId);

            ObjectMapper.Map(input, entity);
            await SetCheckFormUpdateItems(input.Items, entity).ConfigureAwait(false);
            // Submission requires every item to have a NewNum and no product to be pending. It
            // then moves the form to Check and sets CheckEnd to now. The errors carry the code
            // "403".
            if (!input.IsDraft)
            {
                if (entity.Items.Any(x => x.NewNum == null)) throw new UserFriendlyException("请确认所有的项都已经盘点完成！", "403");
                if (entity.Products.Any(x => x.IsPending))
                    throw new UserFriendlyException("请确认所有的产品都已经盘点完成！", "403");
                entity.SetStatus(StoreCheckFormStatus.Check);
                entity.CheckEnd = Clock.Now;
            }

            // Abnormal count is recomputed on every save, for drafts as well as submissions.
            entity.SetAbnormalCount(entity.GetAbnormalCountFromItems());
            entity.UserId = CurrentUser.GetId();
            entity = await _storeCheckFormManager.UpdateAsync(entity).ConfigureAwait(false);
            return ObjectMapper.Map<StoreCheckForm, StoreCheckFormDto>(entity);
        }

        /// <summary>
        /// Matches each incoming item by id among the loaded items. An unknown id is created as a
        /// new item, which then needs a shelf id. An item with a NewNum marks its product as
        /// checked. Children are merged recursively with the current item's id as their parent.
        /// </summary>
        private async Task SetCheckFormUpdateItems(List<StoreCheckFormItemUpdateDto> items, StoreCheckForm entity, Guid? parentId = null)
        {
            foreach (var item in items)
            {
                var itemEntity = entity.Items.FirstOrDefault(x => x.Id == item.Id);
                if (itemEntity == null)
                {
                    itemEntity = CreateCheckFormItem(entity, ObjectMapper.Map<StoreCheckFormItemUpdateDto, StoreCheckFormItemCreateDto>(item), parentId);
                }
                else
                {
                    UpdateCheckFormItem(item, itemEntity, parentId);
                }
                //检查此 产品是否都已经盘点过
                if (item.NewNum != null)
                    entity.CheckProduct(item.ProductId);
                AddCheckFormUser(entity, itemEntity);
                if (!item.Children.IsNullOrEmpty()) await SetCheckFormUpdateItems(item.Children, entity, itemEntity.Id).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Rejects forms under audit (Check), Finished or Canceled, each with its own message.
        /// Draft, ReCheck and any other status pass.
        /// </summary>
        private static void CheckCheckFormStatus(StoreCheckForm entity)
        {
            if (entity.Status == StoreCheckFormStatus.Check)
                throw new UserFriendlyException("当前盘点正在审核中，不允许在此期间进行盘点！");

            if (entity.Status == StoreCheckFormStatus.Finished)
                throw new UserFriendlyException("当前盘点已经完成，请重新创建盘点单！");

            if (entity.Status == StoreCheckFormStatus.Canceled)
                throw new UserFriendlyException("当前盘点被关闭了，请重新创建盘点单！");
        }

        /// <summary>
        /// Anonymous access is allowed; instead, the token must exist in the cache and match the
        /// stored token. All matching forms are exported with details: no status filter, no
        /// sorting, no skip, and int.MaxValue as the page size.
        /// </summary>
        [AllowAnonymous]
        public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(StoreCheckFormExcelDownloadDto input)
        {
            var cacheItem = await _excelDownloadTokenCache.GetAsync(input.DownloadToken).ConfigureAwait(false);
            if (cacheItem == null || input.DownloadToken != cacheItem.Token)
                throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);

            var entities = await _storeCheckFormRepository.GetListAsync(input.FilterText, input.RoomId,
                input.PlanId, input.JobId, input.UserId, input.UserName, null, null, null, int.MaxValue, 0, true).ConfigureAwait(false);
            var fileDto = await LazyServiceProvider.LazyGetRequiredService<CheckFormExcelExporter>()
                .ExportEntitiesAsync(entities).ConfigureAwait(false);

            // The exported file is read fully into memory and returned as a stream under the
            // exporter's file name and type.
            return new RemoteStreamContent(new MemoryStream(await File.ReadAllBytesAsync(fileDto.FilePath).ConfigureAwait(false)), fileDto.FileName,
                fileDto.FileType);
        }

        /// <summary>
        /// Issues a random 32-hex-digit token, valid for 30 seconds from creation, for use by the
        /// Excel export endpoints.
        /// </summary>
        public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
        {
            var token = Guid.NewGuid().ToString("N");
            await _excelDownloadTokenCache.SetAsync(token,
                new StoreCheckFormExcelDownloadTokenCacheItem { Token = token },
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
        /// The soft-delete filter is off inside the using block, so forms marked deleted are also
        /// found by batch. The filter comes back when the block ends.
        /// </summary>
        public async Task<StoreCheckFormDto> GetByBatchAsync(string batch)
        {
            using (DataFilter.Disable<ISoftDelete>())
            {
                var form = await _storeCheckFormRepository.FindByBatch(batch).ConfigureAwait(false);
                return ObjectMapper.Map<StoreCheckForm, StoreCheckFormDto>(form);
            }
        }

        /// <summary>
        /// Exports one form's details, guarded by the same download-token check as the list export.
        /// </summary>
        public async Task<IRemoteStreamContent> GetDetailsAsExcelFileAsync(Guid id, GetDetailsAsExcelFileInput input)
        {
            var cacheItem = await _excelDownloadTokenCache.GetAsync(input.DownloadToken).ConfigureAwait(false);
            if (cacheItem == null || input.DownloadToken != cacheItem.Token)
                throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);

            var form = await _storeCheckFormRepository.FindAsync(id).ConfigureAwait(false);

            var fileDto = await LazyServiceProvider.LazyGetRequiredService<CheckFormExcelExporter>()
                .ExportEntityAsync(form).ConfigureAwait(false);

            return new RemoteStreamContent(new MemoryStream(await File.ReadAllBytesAsync(fileDto.FilePath).ConfigureAwait(false)), fileDto.FileName,
                fileDto.FileType);
        }

        /// <summary>
        /// Counts and pages a form's items, optionally filtered by text and checked state. Products
        /// and SKUs for the whole page are loaded up front and handed to ProductMapHelper before
        /// the per-item mapping runs.
        /// </summary>
        public async Task<PagedResultDto<StoreCheckFormItemDto>> GetItemsAsync(GetStoreCheckFormItemsRequestDto input)
        {
            var totalCount = await _storeCheckFormItemRepository.GetCountAsync(input.FormId, input.FilterText, input.Checked)
                .ConfigureAwait(false);
            var items = await _storeCheckFormItemRepository.GetListAsync(input.FormId, input.FilterText, input.Checked, input.Sorting, input.MaxResultCount, input.SkipCount)
                .ConfigureAwait(false);

            var productMapHelper = LazyServiceProvider.LazyGetRequiredService<ProductMapHelper>();

            // 批量预加载所有关联数据（消除 N+1 查询）
            if (items.Any())
            {
                // 1. 如果请求需要产品详情，预加载所有产品
                if (input.IncludeProduct)
                {
                    // Each product id is fetched once, even when several items share it.
                    var productIds = items.Select(x => x.ProductId).Distinct().ToList();
                    await productRepository.WithDetailsAsync();
                    var products = await productRepository
                        .GetListByIdsAsync(productIds)
                        .ConfigureAwait(false);
                    productMapHelper.PreSetProducts(products);
                }

                // 2. 按需预加载Product下的其他数据
                if (input.IncludeSkus)
                {
                    // Only SKUs referenced by items on the current page are loaded.
                    var skus = await productSkuRepository
                        .GetListAsync(x => items.Select(y => y.SkuId).Contains(x.Id))
                        .ConfigureAwait(false);
                    productMapHelper.PreSetProductSkus(skus);
                }
            }

            // Maps each item. SKUs are attached only when IncludeSkus is set, and the product DTO
            // is enriched afterwards.
            return new PagedResultDto<StoreCheckFormItemDto>(totalCount
                , await items.SelectAsync(async x =>
                {
                    var dto = ObjectMapper.Map<StoreCheckFormItem, StoreCheckFormItemDto>(x);
                    if (x.Product != null)
                    {
                        // 只在需要时映射SKUs
                        if (input.IncludeSkus)
                        {
                            await productMapHelper.MapSkusAsync(x.Product).ConfigureAwait(false);
                        }
                        await productMapHelper.MapAsync(dto.Product!, input.IncludeSkus).ConfigureAwait(false);
                    }
                    return dto;
                }).ConfigureAwait(false));
        }

        /// <summary>
        /// For the Checked query, all checked products of the form are read, using their count as
        /// the page size. Products returned by GetFinishProductsAsync are removed, and the
        /// remaining ids restrict both the page and the total. For Pending, productIds stays null.
        /// </summary>
        public async Task<PagedResultDto<StoreCheckFormProductDto>> GetProductsAsync(
            StoreCheckFormProductRequestDto input)
        {
            List<StoreCheckFormProduct>? result;
            List<Guid>? productIds = null;
            if (input.Status is ProductStatusInCheckEnumToQuery.Checked) // Checked  Pending
            {
                var count =
                    await _storeCheckFormRepository.GetProductsCountAsync(input.FormId, true).ConfigureAwait(false);
                result = await _storeCheckFormRepository.GetProductsAsync(input.FormId, true, count).ConfigureAwait(false);
                var finishedProductIds = await GetFinishProductsAsync(input).ConfigureAwait(false);
                productIds = result.Select(x => x.ProductId).Except(finishedProductIds).ToList();
            }

            // The page query receives true only for Checked, and it applies paging, the id
            // restriction and the search text.
            result = await _storeCheckFormRepository.GetProductsAsync(input.FormId, input.Status == ProductStatusInCheckEnumToQuery.Checked,
                input.MaxResultCount, input.SkipCount, productIds, input.SearchText).ConfigureAwait(false);
            var dtos = ObjectMapper.Map<List<StoreCheckFormProduct>, List<StoreCheckFormProductDto>>(result);
            var productMapHelper = LazyServiceProvider.LazyGetRequiredService<ProductMapHelper>();
            foreach (var dto in dtos)
            {
                await productMapHelper.MapAsync(dto.Product);
            }
            foreach (var dto in dtos)
            {
                // Status follows the query: Checked gives Success, and anything else gives
                // InProgress. CheckNum starts at 0 and is counted only for Pending.
                dto.Status = input.Status == ProductStatusInCheckEnumToQuery.Checked
                    ? ProductStatusInCheckEnum.Success
                    : ProductStatusInCheckEnum.InProgress;
                dto.CheckNum = 0;
                if (input.Status == ProductStatusInCheckEnumToQuery.Pending)
                {
                    // For each pending product, its items in this form are queried one product at
                    // a time.
                    var itemQueryable = await _storeCheckFormItemRepository.GetQueryableAsync().ConfigureAwait(false);
                    var formItems = await AsyncExecuter.ToListAsync(itemQueryable
                            .Where(x => x.FormId == input.FormId && x.ProductId == dto.ProductId))
                        .ConfigureAwait(false);
                    dto.Items = ObjectMapper.Map<List<StoreCheckFormItem>, List<StoreCheckFormItemDto>>(formItems);

                    // 预计算 Children 父子关系，将 O(n²) 降为 O(n)
                    var childrenByParent = dto.Items.Where(i => i.ParentId != null).GroupBy(i => i.ParentId!.Value)
                        .ToDictionary(g => g.Key, g => g.ToList());

                    // The walk starts only from top-level end nodes that have children. Top-level
                    // end nodes without children are still counted by the loop below.
                    var stack = new Stack<StoreCheckFormItemDto>(dto.Items.Where(x => x is { IsEndNode: true, ParentId: null } && childrenByParent.ContainsKey(x.Id)));
                    foreach (var root in dto.Items.Where(x => x is { IsEndNode: true, ParentId: null }))
                    {
                        if (root.NewNum.HasValue) dto.CheckNum += 1;
                    }
                    // Example: root R (end node, no parent, NewNum 5) has children A (NewNum 3)
                    // and B (no NewNum), and A has child C (NewNum 1). R adds 1. Popping R adds 1
                    // for A and pushes A, while B adds nothing. Popping A adds 1 for C. CheckNum
                    // ends at 3.
                    while (stack.TryPop(out var item))
                    {
                        if (childrenByParent.TryGetValue(item.Id, out var children))
                        {
                            foreach (var child in children)
                            {
                                if (child.NewNum.HasValue) dto.CheckNum += 1;
                                if (childrenByParent.ContainsKey(child.Id)) stack.Push(child);
                            }
                        }
                    }
                }
            }

            // The total is queried again with the same checked flag, id restriction and search
            // text as the page.
            return new PagedResultDto<StoreCheckFormProductDto>(
                await _storeCheckFormRepository.GetProductsCountAsync(input.FormId,
                        input.Status == ProductStatusInCheckEnumToQuery.Checked, productIds, input.SearchText)
                    .ConfigureAwait(false),
                dtos);
        }

        /// <summary>
        /// Only Draft forms accept new products; ReCheck forms are refused here. Products are
        /// loaded first so AddProduct sees the existing list.
        /// </summary>
        [Authorize(SparePartManagementPermissions.StoreCheckForms.Edit)]
        [UnitOfWork]
        public async Task AddProductAsync(Guid formId, StoreCheckFormProductCreateDto input)
        {
            var checkForm = await _storeCheckFormRepository.FindAsync(formId, false).ConfigureAwait(false);
            if (checkForm == null) throw new UserFriendlyException("盘点单不存在");
            if (checkForm.Status != StoreCheckFormStatus.Draft) throw new UserFriendlyException("当前盘点单已经提交，不允许此操作");

            await _storeCheckFormRepository.EnsureCollectionLoadedAsync(checkForm, x => x.Products).ConfigureAwait(false);
            checkForm.AddProduct(input.ProductId, input.Sort);

            await _storeCheckFormRepository.UpdateAsync(checkForm).ConfigureAwait(false);
        }

        /// <summary>
        /// Same rules as AddProductAsync: the form must exist and be Draft, with Products loaded
        /// before the removal.
        /// </summary>
        [Authorize(SparePartManagementPermissions.StoreCheckForms.Edit)]
        [UnitOfWork]
        public async Task DeleteProductAsync(StoreCheckFormProductDeleteDto input)
        {
            var checkForm = await _storeCheckFormRepository.FindAsync(input.FormId, false).ConfigureAwait(false);
            if (checkForm == null) throw new UserFriendlyException("盘点单不存在");
            if (checkForm.Status != StoreCheckFormStatus.Draft) throw new UserFriendlyException("当前盘点单已经提交，不允许此操作");

            await _storeCheckFormRepository.EnsureCollectionLoadedAsync(checkForm, x => x.Products).ConfigureAwait(false);
            checkForm.DeleteProduct(input.ProductId);

            await _storeCheckFormRepository.UpdateAsync(checkForm).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns false for a missing form or when any exception is thrown, including the room
        /// guard's. A form without a room returns true.
        /// </summary>
        public async Task<bool> IsCheckableAsync(Guid id)
        {
            try
            {
                var checkForm = await _storeCheckFormRepository.FindAsync(id).ConfigureAwait(false);
                if (checkForm == null) return false;
                if (checkForm.RoomId != null)
                    await CheckCheckFormIsCanBeCheckAsync(checkForm.RoomId.Value).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads every Finished form with details, recomputes each abnormal count from its items,
        /// and saves all of them in one batch update.
        /// </summary>
        [UnitOfWork]
        public async Task UpdateAbnormalCountAsync()
        {
            var queryable = await _storeCheckFormRepository.WithDetailsAsync().ConfigureAwait(false);
            var forms = await AsyncExecuter.ToListAsync(queryable.Where(x => x.Status == StoreCheckFormStatus.Finished)).ConfigureAwait(false);
            foreach (var form in forms)
            {
                form.SetAbnormalCount(form.GetAbnormalCountFromItems());
            }

            await _storeCheckFormRepository.UpdateManyAsync(forms).ConfigureAwait(false);
        }
    }
}
