/*
 * Serves spare-part request forms of the request, move, purchase and plan types: it lists, counts
 * and exports them with one shared filter set, and it creates, edits, deletes, cancels and
 * confirms single forms. When a read is limited to "only my auditing", it first asks the workflow
 * process service which business ids the user must audit, then passes them to the repository as an
 * id filter together with the user's id. Writes are gated by CheckPolicyByActionAsync, which turns
 * a form type and an action code into a permission name. Edits, deletes and cancels are allowed
 * only in Draft state. Excel export is anonymous and is authorized by a token that
 * GetDownloadTokenAsync must store first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper.Internal;
using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.AbpFlowable.ProcessInstances.Dtos;
using Jalrinix.AbpFlowable.ProcessTasks.Dtos;
using Jalrinix.Basals.Workflows;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.Workflows;
using Jalrinix.SparePartManagement.Inventories;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Caching;
using MiniExcelLibs;
using Volo.Abp.Users;
using Volo.Abp.Uow;
using Jalrinix.AbpExtensions.Users.Extensions;
using Jalrinix.SparePartManagement.Suppliers;
using Jalrizo.Shared.Identity.Users;
using Jalrinix.Utility.Enums;
using Volo.Abp.Json;
using Volo.Abp.ObjectMapping;
using System.Linq.Expressions;

namespace Jalrinix.SparePartManagement.RequestForms
{
    /// <summary>
    /// Every method needs an authenticated caller unless it says otherwise. GetListAsExcelFileAsync
    /// opts out and checks a cached download token instead.
    /// </summary>
    [Authorize]
    public class RequestFormsAppService :
        SparePartManagementAppService,
        IRequestFormsAppService
    {
        /// <summary>
        /// Maps a download token string to the user id it was issued for. Entries are written by
        /// GetDownloadTokenAsync and read by the export.
        /// </summary>
        private readonly IDistributedCache<RequestFormExcelDownloadTokenCacheItem, string>
            _excelDownloadTokenCache;

        /// <summary>
        /// These services are resolved lazily through LazyServiceProvider on first access, so the
        /// constructor takes only the four dependencies it stores.
        /// </summary>
        protected IJsonSerializer JsonSerializer => LazyServiceProvider.LazyGetRequiredService<IJsonSerializer>();

        private IProcessInstanceAppService _processInstanceAppService => LazyServiceProvider.LazyGetRequiredService<IProcessInstanceAppService>();

        private IIdentityUserHelper _identityUserHelper => 
            LazyServiceProvider.LazyGetRequiredService<IIdentityUserHelper>();
         private IWorkflowDefinitionManager _workflowDefinitionManager => 
            LazyServiceProvider.LazyGetRequiredService<IWorkflowDefinitionManager>();

        private readonly IRequestFormRepository _requestFormRepository;

        private readonly IRequestFormManager _requestFormManager;
        private readonly IProductManager _productManager;

        public RequestFormsAppService(IRequestFormRepository requestFormRepository,
            IRequestFormManager requestFormManager,
             IProductManager productManager,
            IDistributedCache<RequestFormExcelDownloadTokenCacheItem, string> excelDownloadTokenCache)
        {
            _excelDownloadTokenCache = excelDownloadTokenCache;
            _requestFormRepository = requestFormRepository;
            _requestFormManager = requestFormManager;
            _productManager = productManager;
        }

        /// <summary>
        /// Runs every delete in one unit of work. The first id that fails the Draft or permission
        /// check throws, which stops the loop and leaves the unit of work uncompleted.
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
        /// Uses the same filter arguments as GetListAsync, so the count it returns matches that
        /// listing's TotalCount for the same input.
        /// </summary>
        public virtual  async Task<long> GetCountAsync(GetRequestFormsInput input)
        {
            // 只查询我审核的单据
            List<Guid>? ids = null;
            // The auditing lookup is keyed by workflow business type, and that type comes from the
            // form type, so the filter cannot work without one.
            if (input.OnlyMyAuditing)
            {
                if (!input.FormType.HasValue)
                {
                    throw new UserFriendlyException(L["FormTypeNotBeNull"]);
                }
                ids = await GetAuditingIdsAsync(input.FormType.Value).ConfigureAwait(false);
            }
            // The current user's id is passed on every call whether or not auditing ids were
            // found. A null ids argument means the auditing filter was not asked for.
            return await _requestFormRepository.GetCountAsync(
                input.FilterText, input.Title,
                input.RoomId, input.RequestUserId, input.RequestDateMin,
                input.RequestDateMax, input.RequestUserName,
                input.State, input.ToRoomId,
                input.FormType, input.Code, input.RequestOrganizationUnitId,
                input.RequestOrganizationUnitName,
                input.UserPlace, input.CancelRemark, input.DockNo,
                input.PlanUseTimeMin, input.PlanUseTimeMax,
                input.Remark, ids?.ToArray(), CurrentUser.GetId(), input.BusinessType, input.BusinessKey).ConfigureAwait(false);
        }

        /// <summary>
        ///     获取单据列表
        ///     数据范围：单据申请人、申领人，单据一接收人,
        ///     二接收人,处理人，流程处理人 只能看自己相关的单据
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public virtual  async Task<PagedResultDto<RequestFormDto>> GetListAsync(GetRequestFormsInput input)
        {
            // 只查询我审核的单据
            List<Guid>? ids = null;
            if (input.OnlyMyAuditing)
            {
                if (!input.FormType.HasValue)
                {
                    throw new UserFriendlyException(L["FormTypeNotBeNull"]);
                }
                ids = await GetAuditingIdsAsync(input.FormType.Value).ConfigureAwait(false);
            }
            // The count and the page are queried separately with identical filters. Only the page
            // query adds sorting, paging and the trailing true flag.
            var totalCount = await _requestFormRepository.GetCountAsync(
                input.FilterText, input.Title,
                input.RoomId, input.RequestUserId, input.RequestDateMin,
                input.RequestDateMax, input.RequestUserName,
                input.State, input.ToRoomId,
                input.FormType, input.Code, input.RequestOrganizationUnitId, input.RequestOrganizationUnitName,
                input.UserPlace, input.CancelRemark, input.DockNo,
                input.PlanUseTimeMin, input.PlanUseTimeMax,
                input.Remark, ids?.ToArray(), CurrentUser.GetId(), input.BusinessType, input.BusinessKey).ConfigureAwait(false);

            var items = await _requestFormRepository.GetListAsync(
                input.FilterText, input.Title,
                input.RoomId, input.RequestUserId, input.RequestDateMin,
                input.RequestDateMax, input.RequestUserName,
                input.State, input.ToRoomId,
                input.FormType, input.Code, input.RequestOrganizationUnitId, input.RequestOrganizationUnitName,
                input.UserPlace, input.CancelRemark, input.DockNo,
                input.PlanUseTimeMin, input.PlanUseTimeMax,
                input.Remark, ids?.ToArray(), CurrentUser.GetId(), input.BusinessType, input.BusinessKey,
                input.Sorting, input.MaxResultCount, input.SkipCount, true).ConfigureAwait(false);

            // Each form on the page gets its own call to the process service for its task list,
            // keyed by the form id as a string. A page of 20 forms therefore makes 20 calls.
            var dtos = ObjectMapper.Map<List<RequestForm>, List<RequestFormDto>>(items);
            //加载流程的审核信息processTaskDto
          
                foreach (var item in dtos)
            {
               var res= await _processInstanceAppService.GetProcessTaskList(item.Id.ToString()).ConfigureAwait(false);
                item.ProcessTaskDtos=res.Data;
            }

            return new PagedResultDto<RequestFormDto>
            {
                TotalCount = totalCount,
                Items = dtos
            };
        }

        public virtual async Task<RequestFormDto> GetAsync(Guid id)
        {
            // Maps the stored entity straight to the DTO. Unlike GetListAsync, it does not load
            // process tasks.
            return ObjectMapper.Map<RequestForm, RequestFormDto>(
                await _requestFormRepository.GetAsync(id).ConfigureAwait(false));
        }

        /// <summary>
        ///     删除单据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Authorize]
        public virtual async Task DeleteAsync(Guid id)
        {
            // A form must be in Draft to be deleted. This is checked before any permission check,
            // so not even a permitted user can delete a form in another state.
            var entity = await _requestFormRepository.GetAsync(id).ConfigureAwait(false);

            if (entity.State != RequestFormState.Draft)
            {
                throw new UserFriendlyException("只允许删除草稿状态的单据!");
            }

            //申请人或管理员可以删除
            if (entity.CreatorId != null)
            {
                // The creator deletes without a permission check. Anyone else, including everyone
                // when CreatorId is null, needs the form type's Delete permission below.
                if (CurrentUser.GetId() == entity.CreatorId.Value)
                {
                    await _requestFormRepository.DeleteAsync(id).ConfigureAwait(false);
                    return;
                }
            }

            // action is left at its default of 0, which selects the Delete permission of the
            // form's type.
            await CheckPolicyByActionAsync(entity.FormType).ConfigureAwait(false);

            await _requestFormRepository.DeleteAsync(id).ConfigureAwait(false);
        }



        /// <summary>
        /// action 0 checks Delete, 1 checks Create and 2 checks Edit for each of the four form
        /// types. Any other form type or action value matches no case, so the method returns
        /// without a check.
        /// </summary>
        private async Task CheckPolicyByActionAsync(RequestFormType formType, int action = 0)
        {
            switch (formType)
            {
                //申领
                case RequestFormType.Request when action == 0:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Request.Delete").ConfigureAwait(false);
                    break;

                case RequestFormType.Request when action == 1:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Request.Create").ConfigureAwait(false);
                    break;

                case RequestFormType.Request when action == 2:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Request.Edit").ConfigureAwait(false);
                    break;

                //移库
                case RequestFormType.Move when action == 0:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Move.Delete").ConfigureAwait(false);
                    break;

                case RequestFormType.Move when action == 1:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Move.Create").ConfigureAwait(false);
                    break;

                case RequestFormType.Move when action == 2:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Move.Edit").ConfigureAwait(false);
                    break;
                // 采购
                case RequestFormType.Purchase when action == 0:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Purchase.Delete").ConfigureAwait(false);
                    break;

                case RequestFormType.Purchase when action == 1:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Purchase.Create").ConfigureAwait(false);
                    break;

                case RequestFormType.Purchase when action == 2:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Purchase.Edit").ConfigureAwait(false);
                    break;

                case RequestFormType.Plan when action == 0:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Plan.Delete").ConfigureAwait(false);
                    break;

                case RequestFormType.Plan when action == 1:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Plan.Create").ConfigureAwait(false);
                    break;

                case RequestFormType.Plan when action == 2:
                    await CheckPolicyAsync("SparePartManagement.RequestForms.Plan.Edit").ConfigureAwait(false);
                    break;
            }
        }

        private string GenerateTitle(RequestFormType formType)
        {
            // Builds the default title from the form type's description and today's date. For a
            // description "X" this gives "X:" followed by the date in yyyy-MM-dd form.
            return $"{formType.GetDescription()}:{Clock.Now:yyyy-MM-dd}";
        }

        /// <summary>
        ///     创建单据
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize]
        public virtual async Task<RequestFormDto> CreateAsync(RequestFormCreateDto input)
        {
            // The Create permission is checked before input validation, so an unpermitted caller
            // is rejected even when it sends an empty item list.
            await CheckPolicyByActionAsync(input.FormType, 1).ConfigureAwait(false);

            if (input.Items.IsNullOrEmpty())
            {
                throw new UserFriendlyException(L["RequestFormItemsIsNull"]);
            }

            //判断是否有工作流
            //A.当申请人没有选择，则当前登录者为申请人；  
             if (input.RequestUserId==null)
            {
                // The requester is defaulted here, before the workflow check, because the
                // department lookup below dereferences RequestUserId.Value.
                input.RequestUserId = CurrentUser.GetId();
                input.RequestUserName = CurrentUser.GetFullName();
            }
            
            // A department is required only when a workflow is enabled for the business type
            // derived from the form type. Without a workflow, a form may be created with no
            // department.
            var isExis =await _workflowDefinitionManager.IsEnabledAsync(input.FormType.GetWorkflowBusinessType()).ConfigureAwait(false);

            if (isExis)
            {
                //C. 若前面两者(申请人，申请部门)为空，则根据“申请人所属部门”获取一级部门来填充“申请部门”字段；
                if (input.RequestOrganizationUnitId == null)
                {
                    // Fills the department from the requester's current organization unit. A null
                    // result leaves the field null, and the next check then throws.
                    var dept=await _identityUserHelper.GetUserCurrentOrganizationUnitAsync(input.RequestUserId.Value).ConfigureAwait(false);
                    input.RequestOrganizationUnitId=dept?.Id;
                }
                //B. 如果申请部门没有获取到则抛出异常
                if (input.RequestOrganizationUnitId == null)
                {
                    throw new UserFriendlyException("请提供或设置用户的部门信息");
                }
               
            }
            // The whole creation goes through TryRunInLockAsync with one fixed key, so every
            // create request uses the same key while it reads the count used for numbering.
            return await TryRunInLockAsync(async () =>
            {
                // Begins a unit of work with requiresNew true and isTransactional false. It must
                // be completed before the DTO is returned so the insert is committed inside the
                // locked section.
                using var unitOfWork = UnitOfWorkManager.Begin(true, false);

                var title = input.Title ?? GenerateTitle(input.FormType);
                var count = await _requestFormRepository.GetCountByCreationTimeAsync(Clock.Now).ConfigureAwait(false);
                // The code is the date as yyyyMMdd followed by the repository count plus one, with
                // no padding. A count of 4 appends "5", and a count of 9 appends "10", which makes
                // the code one digit longer.
                var code = $"{Clock.Now:yyyyMMdd}" + (count + 1);

                var entity = ObjectMapper.Map<RequestFormCreateDto, RequestForm>(input);
                entity.Code = code;
                entity.Title = title;
                // The batch number comes from the request form manager for this form type and is
                // set before the entity is inserted.
                entity.Batch = await _requestFormManager.GetNextBatchAsync(input.FormType).ConfigureAwait(false);
                
                TryToSetId(entity, GuidGenerator.Create());
                TryToSetTenantId(entity);
              
                entity.LinkBusiness(input.BusinessType, input.BusinessKey, input.BusinessName);
                entity.RequestUserId = input.RequestUserId ?? CurrentUser.GetId();
                entity.RequestUserName = input.RequestUserName ?? CurrentUser.GetFullName();
                entity.RequestDate = input.RequestDate ?? Clock.Now;

                // Adds the input items and their nested children to entity.Items. Items with Num
                // of zero or less are dropped together with their children.
                await SetRequestFormItems(input.Items, entity).ConfigureAwait(false);

                if (!input.Attachments.IsNullOrEmpty())
                {
                    foreach (var add in input.Attachments)
                    {
                        entity.AddAttachment(add.FileToken, add.FileName, add.FileSize, add.FileType);
                    }
                }

                // Inserts with autoSave set to true so the entity is saved before the unit of work
                // completes.
                entity = await _requestFormRepository.InsertAsync(entity, true).ConfigureAwait(false);
                
                await unitOfWork.CompleteAsync().ConfigureAwait(false);

                return ObjectMapper.Map<RequestForm, RequestFormDto>(entity);
            }, "create_request_form").ConfigureAwait(false);
        }

        /// <summary>
        /// Walks the item tree depth first. Every row goes into the form's single Items collection,
        /// and children are linked to their parent through SetParentId with the parent's newly
        /// generated id.
        /// </summary>
        private async Task SetRequestFormItems(List<RequestFormItemCreateDto> items, RequestForm entity, Guid? parentId = null)
        {
            foreach (var item in items)
            {
                // Skipping here also skips the children. An item with Num 0 and two children adds
                // none of the three rows.
                if(item.Num <= 0)
                {
                    continue;
                }
                // IsMustReturned uses the input value when it is given. When it is null, the
                // product manager decides from the product.
                var itemEntity = new RequestFormItem(GuidGenerator.Create(), item.ProductId, entity.Id,
                    item.RoomId, item.ProductSkuId, item.ToRoomId, item.ToShelfId, item.Num, item.Price, item.Remark, item.AssetCodes)
                {   IsMustReturned= item.IsMustReturned==null? await _productManager.IsMustReturnedAsync(item.ProductId).ConfigureAwait(false):item.IsMustReturned };
                entity.Items.AddIfNotContains(itemEntity);
                itemEntity.SetParentId(parentId);
                //添加耗材
                if (!item.Children.IsNullOrEmpty())
                {
                    // Recurses with this item's id as parentId, so grandchildren get the child's
                    // id as their parent.
                    await SetRequestFormItems(item.Children, entity, itemEntity.Id).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        ///     更新单据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize]
        public virtual async Task<RequestFormDto> UpdateAsync(Guid id, RequestFormUpdateDto input)
        {
            // Items are validated before the form is loaded, and the Draft state is validated
            // before the Edit permission. Unlike delete, the creator gets no bypass of the
            // permission check.
            if (input.Items.IsNullOrEmpty())
            {
                throw new UserFriendlyException(L["RequestFormItemsIsNull"]);
            }

            var entity = await _requestFormRepository.GetAsync(id, false).ConfigureAwait(false);
            if (entity.State != RequestFormState.Draft)
            {
                throw new UserFriendlyException("只允许编辑【草稿】状态下的数据");
            }
            
            await CheckPolicyByActionAsync(entity.FormType, 2).ConfigureAwait(false);
            
            // Items and Attachments are loaded explicitly because the form was read with
            // includeDetails false, and both collections are modified below.
            await _requestFormRepository.EnsureCollectionLoadedAsync(entity, x => x.Items).ConfigureAwait(false);
            await _requestFormRepository.EnsureCollectionLoadedAsync(entity, x => x.Attachments).ConfigureAwait(false);

            // After the scalar fields are mapped, item rows whose id is not among the top-level
            // input ids are removed. Child rows are compared against top-level ids only, so
            // existing children are dropped here and rebuilt below with new ids.
            ObjectMapper.Map(input, entity);

            // 移除不在新数据集合中的项
            entity.Items.RemoveAll(x =>
                !input.Items.Select(i => i.Id).Contains(x.Id));

            await SetRequestFormUpdateItems(input.Items, entity).ConfigureAwait(false);

            // A null attachment list leaves the existing attachments untouched. An empty list
            // removes them all, because no file token matches.
            if (input.Attachments != null)
            {
                // Keeps only the attachments whose FileToken is still in the input. AddAttachment
                // is then called for every input attachment.
                entity.Attachments.RemoveAll(x =>
                    !input.Attachments.Any(a => a.FileToken == x.FileToken)
                );

                foreach (var add in input.Attachments)
                {
                        entity.AddAttachment(add.FileToken, add.FileName, add.FileSize, add.FileType);
                }
            }
            // Saves with autoSave set to true, and the DTO is mapped from the entity the
            // repository returns.
            entity = await _requestFormRepository.UpdateAsync(entity, true).ConfigureAwait(false);

            return ObjectMapper.Map<RequestForm, RequestFormDto>(entity);
        }

        /// <summary>
        /// Matches each top-level input item to an existing row by Id. It does not filter on Num,
        /// unlike SetRequestFormItems, which handles the children.
        /// </summary>
        private async Task SetRequestFormUpdateItems(List<RequestFormItemUpdateDto> items, RequestForm entity, Guid? parentId = null)
        {
            foreach (var item in items)
            {
                // An item with a null Id, or with an Id not found among the remaining rows,
                // becomes a new row with a freshly generated id rather than the supplied one.
                var entityItem = item.Id != null ? entity.Items.FirstOrDefault(x => x.Id == item.Id.Value) : null;
                if (entityItem == null)
                {
                    entityItem = new RequestFormItem(GuidGenerator.Create(), item.ProductId, entity.Id,
                        item.RoomId, item.ProductSkuId, item.ToRoomId, item.ToShelfId, item.Num, item.Price, item.Remark, item.AssetCodes);

                    entity.Items.AddIfNotContains(entityItem);
                }
                else
                {
                    ObjectMapper.Map(item, entityItem);
                }

                // Whether the row is new or updated, IsMustReturned is reset from the input or,
                // when the input is null, from the product manager.
                entityItem.IsMustReturned = item.IsMustReturned == null
                    ? await _productManager.IsMustReturnedAsync(item.ProductId).ConfigureAwait(false)
                    : item.IsMustReturned;
                entityItem.SetParentId(parentId);
                //添加耗材

                if (!item.Children.IsNullOrEmpty())
                {
                    // Children always go through the create path, so they receive new ids and the
                    // Num filter.
                    await SetRequestFormItems(item.Children, entity, entityItem.Id).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Anonymous access is allowed because a browser download may carry no auth header. The
        /// cached token stands in for the caller's identity.
        /// </summary>
        [AllowAnonymous]
        public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(RequestFormExcelDownloadDto input)
        {
            var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken).ConfigureAwait(false);

            // Rejects a token that has expired from the cache or was never issued. It also rejects
            // one whose stored value differs from the requested key.
            if (downloadToken == null || input.DownloadToken != downloadToken.Token)
            {
                throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
            }

            List<Guid>? ids = null;
            if (input.OnlyMyAuditing)
            {
                if (!input.FormType.HasValue)
                {
                    throw new UserFriendlyException(L["FormTypeNotBeNull"]);
                }
                // Both the auditing lookup and the repository filter use the user id stored with
                // the token instead of CurrentUser, which may be anonymous here.
                ids = await GetAuditingIdsAsync(input.FormType.Value, downloadToken.UserId).ConfigureAwait(false);
            }
            // No sorting or paging arguments are passed, so the export covers every form that
            // matches the filters.
            var items = await _requestFormRepository.GetListAsync(
                input.FilterText, input.Title,
                input.RoomId, input.RequestUserId, input.RequestDateMin,
                input.RequestDateMax, input.RequestUserName,
                input.State, input.ToRoomId,
                input.FormType, input.Code, input.RequestOrganizationUnitId, input.RequestOrganizationUnitName,
                input.UserPlace, input.CancelRemark, input.DockNo,
                input.PlanUseTimeMin, input.PlanUseTimeMax,
                input.Remark, ids?.ToArray(), downloadToken.UserId, input.BusinessType, input.BusinessKey).ConfigureAwait(false);

            // The MemoryStream is handed to RemoteStreamContent and is not disposed here.
            var memoryStream = new MemoryStream();
            await memoryStream.SaveAsAsync(ObjectMapper.Map<List<RequestForm>, List<RequestFormExcelDto>>(items)).ConfigureAwait(false);
            // Rewinds after MiniExcel writes the sheet so the response is read from the first
            // byte.
            memoryStream.Seek(0, SeekOrigin.Begin);
            return new RemoteStreamContent(memoryStream, "RequestForms.xlsx",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }

        /// <summary>
        /// Asks the process service for the business ids the user has to audit for this form type's
        /// workflow. The user defaults to the current user when none is passed.
        /// </summary>
        private async Task<List<Guid>> GetAuditingIdsAsync(RequestFormType formType, Guid? userId = null)
        {
            var businessType = formType.GetWorkflowBusinessType();
            var auditingInput = new GetAuditingProcessInstanceListDto
            {
                BusinessType = businessType,
                UserId = userId ?? CurrentUser.GetId()
            };
            // Logs the lookup input as JSON at Information level on every call.
            Logger.LogInformation("===============查询待审核数据==================");
            Logger.LogInformation(JsonSerializer.Serialize(auditingInput));
            return await _processInstanceAppService.GetAuditingBusinessIdListAsync(auditingInput).ConfigureAwait(false);
        }

        /// <summary>
        /// Must be called by an authenticated user before GetListAsExcelFileAsync. The returned
        /// token is both the cache key and the value checked on download.
        /// </summary>
        public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            var token = Guid.NewGuid().ToString("N");

            // The entry expires 30 seconds after it is written, so the download has to start
            // within that window.
            await _excelDownloadTokenCache.SetAsync(
                    token,
                    new RequestFormExcelDownloadTokenCacheItem { Token = token, UserId = CurrentUser.GetId() },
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
        ///     单据取消
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task CancelAsync(CancelRequestFormDto input)
        {
            //取消的单据状态必须是草稿状态如果是方审核中的单据需要先需要终止掉当前工作流单据才可以进行取消操作
            var requestForm = await _requestFormRepository.GetAsync(input.RequestFormId).ConfigureAwait(false);
            // Only Draft forms can be cancelled. A form that is in approval has to have its
            // workflow ended first.
            if (requestForm.State != RequestFormState.Draft)
            {
                throw new UserFriendlyException(L["RequestFormStateIsNotDraft"]);
            }

            //申请人或管理员可以取消
            if (requestForm.CreatorId != CurrentUser.GetId())
            {
                // The creator cancels without a check. Anyone else needs the Delete permission of
                // the form type, because action defaults to 0.
                await CheckPolicyByActionAsync(requestForm.FormType).ConfigureAwait(false);
            }

            // Cancel records the remark on the form, and the change is saved immediately with
            // autoSave set to true.
            requestForm.Cancel(input.Remark);
            await _requestFormRepository.UpdateAsync(requestForm, true).ConfigureAwait(false);
        }

        /// <summary>
        ///     确认移库
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Authorize("SparePartManagement.RequestForms.Move.Request")]
        public async Task ConfirmMoveRequestAsync(Guid id)
        {
            // Confirmation is only for move forms that have reached Approved. The stock movement
            // itself is done by the request form manager.
            var request = await _requestFormRepository.GetAsync(id).ConfigureAwait(false);
            if (request.FormType != RequestFormType.Move)
            {
                throw new UserFriendlyException("不允许的操作！");
            }

            if (request.State != RequestFormState.Approved)
            {
                throw new UserFriendlyException("当前单据未审核通过！");
            }

            await _requestFormManager.MoveAsync(request).ConfigureAwait(false);
        }

        private async Task UpdateAuditStateAsync(RequestForm entity)
        {
          // Requests the process task list of the given form from the process service, keyed by
          // the form id as a string.
          await _processInstanceAppService.GetProcessTaskList(entity.Id.ToString()).ConfigureAwait(false);
        }

        /// <summary>
        ///     更新单据状态
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public async Task UpdateStateAsync(UpdateRequestFormStateDto input)
        {
            // A specific form is handled first, but only if it exists and is still Approving. A
            // missing id or a form in another state is skipped without error.
            if (input.RequestFormId != null)
            {
                var entity = await _requestFormRepository.FindAsync(input.RequestFormId.Value).ConfigureAwait(false);
                if (entity is { State: RequestFormState.Approving })
                {
                    await UpdateAuditStateAsync(entity).ConfigureAwait(false);
                }
            }

            // Then every form in Approving state is handled as well, so the specific form passed
            // above is visited a second time.
            var entities = await _requestFormRepository.GetListAsync(x => x.State == RequestFormState.Approving).ConfigureAwait(false);
            foreach (var entity in entities)
            {
                await UpdateAuditStateAsync(entity).ConfigureAwait(false);
            }
        }
    }
}
