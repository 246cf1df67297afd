/*
 * Application service for spare-part store forms (in-store and out-store slips). It validates and
 * creates or edits forms, lists and fetches them, and builds Excel files for import templates and
 * per-product history. Create, CreateWithoutAuth, Update and Import all use the same steps: map
 * the DTO to the entity, merge items recursively with SetStoreFormItemDetails, link devices and
 * save. Only when the form is not a draft does ToCheckStore pass it to the store-form manager and
 * update any referenced out-store form. Excel exports copy a template from the working directory
 * into a Temp folder and return the temp path.
 */
using AutoMapper.QueryableExtensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.Basals.BaseDatas;
using Jalrinix.SparePartManagement.BusinessLinking;
using Jalrinix.SparePartManagement.Inventories;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.RequestForms;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Units;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.IO;
using Volo.Abp.ObjectMapping;
using Volo.Abp.SettingManagement;
using Volo.Abp.Uow;
using Volo.Abp.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.AbpExtensions.Core.Files;
using Jalrinix.AbpExtensions.EpPlus;
using Jalrinix.AbpExtensions.Users.Extensions;
using Jalrinix.SparePartManagement.StoreForms.Models;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Jalrinix.SparePartManagement.StoreForms;

namespace Jalrinix.SparePartManagement.StoreForms;

/// <summary>
/// 出入库单服务
/// </summary>
public class StoreFormsAppService : SparePartManagementAppService, IStoreFormsAppService
{
    /// <summary>
    /// Short-lived download tokens keyed by the token string itself; GetDownloadTokenAsync writes
    /// entries that expire 30 seconds after creation.
    /// </summary>
    private readonly IDistributedCache<StoreFormExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
    /// <summary>
    /// Cache of display strings used for Excel export, keyed by the Guid text of a user, base-data
    /// entry or storeroom area and shared by the three GetExcelData lookups.
    /// </summary>
    private readonly IDistributedCache<StoreFormExcelExportDataCacheItem, string> _excelDataCache;
    private readonly IStoreFormRepository _storeFormRepository;
    private readonly IStoreFormManager _storeFormManager;
    private readonly IProductSkuManager _productSkuManager;
    private readonly IInventoryManager _inventoryManager;
    private readonly ISettingManager _settingManager;
    private readonly IBusinessLinkManager _businessLinkManager;
    private readonly IProductRepository _productRepository;
    private readonly IProductSkuRepository _productSkuRepository;
    private readonly IStoreRoomAreaManager _storeRoomAreaManager;
    private readonly IStoreRoomRepository _storeRoomRepository;
    private readonly IStoreRoomAreaRepository _storeRoomAreaRepository;
    private readonly IRequestFormRepository _requestFormRepository;
    private readonly IBaseDataAppService _baseDataAppService;
    /// <summary>
    /// Resolves users by id, used both for creator names on DTOs and for cached export names.
    /// </summary>
    private readonly DataPipeline.Application.Contracts.Users.IHdUserAppService _hdUserAppService;
    private readonly IRepository<Unit> _unitRepository;
    /// <summary>
    /// Repository over store form items directly, so GetItemsAsync can page one form's items
    /// without loading the form itself.
    /// </summary>
    private readonly IRepository<StoreFormItem> _storeformItemRepository;

    public StoreFormsAppService(
        IStoreFormRepository storeFormRepository,
        IStoreFormManager storeFormManager,
        IProductSkuManager productSkuManager,
        IInventoryManager inventoryManager,
        ISettingManager settingManager,
        IBusinessLinkManager businessLinkManager,
        IProductRepository productRepository,
        IProductSkuRepository productSkuRepository,
        IStoreRoomRepository storeRoomRepository,
        IStoreRoomAreaRepository storeRoomAreaRepository,
        IRequestFormRepository requestFormRepository,
        IStoreRoomAreaManager storeRoomAreaManager,
        IBaseDataAppService baseDataAppService,
        IDistributedCache<StoreFormExcelDownloadTokenCacheItem, string> excelDownloadTokenCache,
        IHdUserAppService hdUserAppService,
        IDistributedCache<StoreFormExcelExportDataCacheItem, string> excelDataCache,
        IRepository<Unit> unitRepository, IRepository<StoreFormItem> storeformItemRepository)
    {
        // The constructor only stores the injected services; it does no work of its own.
        _excelDownloadTokenCache = excelDownloadTokenCache;
        _storeFormRepository = storeFormRepository;
        _storeFormManager = storeFormManager;
        _productSkuManager = productSkuManager;
        _businessLinkManager = businessLinkManager;
        _inventoryManager = inventoryManager;
        _settingManager = settingManager;
        _productRepository = productRepository;
        _productSkuRepository = productSkuRepository;
        _storeRoomRepository = storeRoomRepository;
        _storeRoomAreaRepository = storeRoomAreaRepository;
        _requestFormRepository = requestFormRepository;
        _storeRoomAreaManager = storeRoomAreaManager;
        _baseDataAppService = baseDataAppService;
        _hdUserAppService = hdUserAppService;
        _excelDataCache = excelDataCache;
        _unitRepository = unitRepository;
        _storeformItemRepository = storeformItemRepository;
    }

    /// <summary>
    /// Maps the entity with the configured object mapper. Only when loadDetails is set and a
    /// creator id is present does it look up that user and fill CreatorName with the full name.
    /// Callers that pass no flag, such as CreateAsync and UpdateAsync, get the plain mapping.
    /// </summary>
    protected async Task<StoreFormDto> MapToGetOutPutDtoAsync(StoreForm entity, bool loadDetails = false)
    {
        StoreFormDto dto;
        dto = ObjectMapper.Map<StoreForm, StoreFormDto>(entity);

        if (loadDetails)
        {
            if (dto.CreatorId.HasValue)
            {
                // An unknown user leaves CreatorName null through the null-conditional instead of
                // raising an error.
                var creatorInfo = await _hdUserAppService.FindByIdAsync(dto.CreatorId.Value).ConfigureAwait(false);
                dto.CreatorName = creatorInfo?.GetFullName();
            }
        }
        return dto;
    }

    /// <summary>
    /// Maps forms one at a time in list order. With the default loadDetails of true, a page of n
    /// forms that all have creators makes n sequential user lookups.
    /// </summary>
    private async Task<List<StoreFormDto>> MapToGetListDtoAsync(List<StoreForm> items, bool loadDetails = true)
    {
        List<StoreFormDto> result = new List<StoreFormDto>();
        foreach (var item in items)
        {
            result.Add(await MapToGetOutPutDtoAsync(item, loadDetails).ConfigureAwait(false));
        }

        return result;
    }

    /// <summary>
    /// 设置归还状态查询参数
    /// </summary>
    /// <param name="returnState"></param>
    private void SetReturnStateparams(int returnState, out bool? isNeedReturn, out bool? isReturned, out bool? isReturnedMaterial)
    {
        // All three filters start as null, which means no filtering on that flag; any returnState
        // other than 1 to 4, for example 0, leaves them all null.
        isNeedReturn = null;
        isReturned = null;
        isReturnedMaterial = null;
        //需要归还，未归还
        if (returnState == 1)
        {
            isNeedReturn = true;
            isReturned = false;
        }

        //需要归还，已归还
        if (returnState == 2)
        {
            isNeedReturn = true;
            isReturned = true;
        }

        //借料出库，未归还
        if (returnState == 3)
        {
            // State 3 filters on isReturned false and isReturnedMaterial false and leaves
            // isNeedReturn unset, while state 4 below sets only isReturnedMaterial.
            isReturned = false;
            isReturnedMaterial = false;
        }

        //借料出库，已归还
        if (returnState == 4)
        {
            isReturnedMaterial = true;
        }
    }

    /// <summary>
    /// Runs in a transactional unit of work. The form gets an id and tenant, a new batch number
    /// from the manager, the form type's default title when the title is blank, and the current
    /// user and clock as defaults for operator and time. The form is saved before stock processing
    /// so ToCheckStore works on persisted rows; drafts stop after the save.
    /// </summary>
    [UnitOfWork(true)]
    protected virtual async Task<StoreForm> CreateStoreFromAsync(StoreFormCreateDto input)
    {
        var entity = ObjectMapper.Map<StoreFormCreateDto, StoreForm>(input);
        TryToSetId(entity);
        TryToSetTenantId(entity);
        // A new batch number is drawn for every created form, drafts included.
        string newBatch = await _storeFormManager.NextBatchAsync().ConfigureAwait(false);
        entity.Title = string.IsNullOrWhiteSpace(input.Title) ? input.FormType.GetStoreFormTitle() : input.Title;
        entity.Batch = newBatch;
        // OperatorId and CreatorId both take the input's OperatorId when given. A form created on
        // behalf of someone therefore records that person as creator, and UpdateAsync later
        // compares the creator with the current user.
        entity.OperatorId = input.OperatorId ?? this.CurrentUser.GetId();
        entity.OperatorName = string.IsNullOrWhiteSpace(input.OperatorName) ? this.CurrentUser.GetFullName() : input.OperatorName;
        // An input with no OperationTime gets Clock.Now, the framework clock, instead of the
        // machine's local time.
        entity.OperationTime = input.OperationTime.HasValue ? input.OperationTime.Value : Clock.Now;
        entity.OrganizationUnitId = input.OrganizationUnitId;
        entity.OrganizationUnitDisplay = input.OrganizationUnitDisplay;
        entity.CreatorId = input.OperatorId ?? this.CurrentUser.GetId();
        // Each descriptor becomes a form image, including signature images flagged by IsSignature.
        if (input.Images.IsNullOrEmpty() == false)
        {
            foreach (var item in input.Images)
            {
                entity.AddImage(
                    fileToken: item.FileToken,
                    fileName: item.FileName,
                    fileSize: item.FileSize,
                    fileContentType: item.FileContentType,
                    isSignature: item.IsSignature);
            }
        }

        // Items are merged before device linking and insert, so both the device helper and the
        // repository see the full item tree.
        SetStoreFormItemDetails(input.Items, entity);

        //关联设备
        await LazyServiceProvider.LazyGetRequiredService<DeviceFormsHelper>().LinkToDeviceAsync(entity).ConfigureAwait(false);

        // InsertAsync returns the tracked entity, and SaveChangesAsync then flushes it within the
        // current unit of work, so the form and its items have rows before the manager runs.
        entity = await _storeFormRepository.InsertAsync(entity).ConfigureAwait(false);

        await CurrentUnitOfWork.SaveChangesAsync().ConfigureAwait(false);

        //非草稿状态，生成库存记录
        if (entity.IsDraft == false)
        {
            // The original input is passed along because ToCheckStore reads StoreFormId,
            // ReturnIsCompleted and each item's StoreFormItemId and IsReturned from it.
            entity = await ToCheckStore(input, entity).ConfigureAwait(false);
        }

        return entity;
    }

    /// <summary>
    /// Passes the saved form to the store-form manager with syncSkuOutRoom false and keeps the
    /// entity it returns. When the input names an earlier form through StoreFormId, that form's
    /// items get the returned quantities and flags, and its form-level returned flags are set by
    /// form type. It is then saved at once, and a business link from the new form to it is
    /// recorded. A StoreFormId that matches no form skips all of this without error.
    /// </summary>
    private async Task<StoreForm> ToCheckStore(StoreFormCreateDto input, StoreForm entity)
    {
        entity = await _storeFormManager.CreateAsync(entity, syncSkuOutRoom: false).ConfigureAwait(false);
        //出入库单出入库类型（出入库明细）关联单据先修改明细
        if (input.StoreFormId.HasValue)
        {
            var outStoreForm = await _storeFormRepository.FindAsync(input.StoreFormId.Value).ConfigureAwait(false);
            if (outStoreForm != null)
            {
                // Items are loaded explicitly before matching; otherwise the found form's Items
                // collection may be empty and no item would be updated.
                await _storeFormRepository.EnsureCollectionLoadedAsync(outStoreForm, x => x.Items); //读取出入库单明细
                foreach (var item in outStoreForm.Items)
                {
                    // Matching uses the input item's StoreFormItemId against the earlier form's
                    // item id. Earlier items with no matching input line are left unchanged, and
                    // if several input lines point at the same item only the first is used.
                    var inStoreFormItem = input.Items.FirstOrDefault(x => x.StoreFormItemId.HasValue && x.StoreFormItemId.Value == item.Id);
                    if (inStoreFormItem != null)
                    {
                        // The returned count comes from the input Num, then CheckIsReturned
                        // recomputes the item's flag. An explicit IsReturned of true from the
                        // input then forces the flag, while false never clears a flag the check
                        // has set.
                        item.SetReturnedCount(inStoreFormItem.Num);

                        item.CheckIsReturned();
                        if (inStoreFormItem.IsReturned)
                        {
                            item.IsReturned = inStoreFormItem.IsReturned;
                        }
                    }
                }

                //出库归还完成
                if (input.FormType == StoreFormType.ReturnOutStore)
                {
                    // ReturnIsCompleted is copied as given for either return type; for
                    // ReturnOutStore, CheckAndSetIsReturned runs after this assignment.
                    outStoreForm.IsReturned = input.ReturnIsCompleted;
                }

                //领料出库归还完成
                if (input.FormType == StoreFormType.ReturnOutStoreMaterial)
                {
                    outStoreForm.IsReturnedMaterial = input.ReturnIsCompleted;
                }
                //如果是出库，判断归还状态
                if (input.FormType == StoreFormType.ReturnOutStore)
                {
                    outStoreForm.CheckAndSetIsReturned();
                }

                // autoSave flushes the earlier form's changes now instead of waiting for the end
                // of the unit of work.
                await _storeFormRepository.UpdateAsync(outStoreForm, autoSave: true).ConfigureAwait(false);

                //业务关联
                await _businessLinkManager.CreateAsync(
                    sourceId: entity.Id.ToString(),
                     sourceType: entity.FormType.ToBusinessLinkType(),
                    targetId: outStoreForm.Id.ToString(),
                    targetType: outStoreForm.FormType.ToBusinessLinkType(),
                    sourceBatch: entity.Batch,
                    sourceTitle: outStoreForm.Title,
                    targetBatch: outStoreForm.Batch,
                    tenantId: CurrentTenant.Id
                    ).ConfigureAwait(false);
            }
        }
        return entity;
    }

    /// <summary>
    /// Merges item DTOs into the form's items at the tree level given by parentItemId, which is
    /// null for the top level. Existing items at that level whose ids are absent from the input are
    /// removed first. Each DTO then either updates the item with the same id or becomes a new item
    /// with a fresh id. Children recurse with the item's own id as their parent.
    /// </summary>
    private void SetStoreFormItemDetails(List<StoreFormItemCreateDto> items, StoreForm entity, Guid? parentItemId = null)
    {
        // For example, existing top-level items A and B and an input holding ids A and none: B is
        // removed, A is updated in place, and one new item is added.
        var updateItemIds = items.Where(x => x.Id.HasValue).Select(x => x.Id.Value).ToList();
        // The ParentId filter limits removal to the current level, so a recursive call for one
        // parent never drops items belonging to another parent.
        entity.Items.RemoveAll(x => x.ParentId == parentItemId && !updateItemIds.Contains(x.Id));

        foreach (var item in items)
        {
            StoreFormItem itemEntity = null;
            if (item.Id.HasValue)
            {
                itemEntity = entity.Items.FirstOrDefault(x => x.Id == item.Id.Value);
                if (itemEntity is not null)
                {
                    ObjectMapper.Map(item, itemEntity);
                }
            }
            if (itemEntity == null)
            {
                // A DTO with no id, or with an id not found on the form, is mapped into a new
                // item.
                itemEntity = ObjectMapper.Map<StoreFormItemCreateDto, StoreFormItem>(item);

                // The id is assigned before the item is added so the recursive call below can use
                // it as the children's ParentId.
                TryToSetId(itemEntity);
                entity.Items.Add(itemEntity);
            }

            // The parent is set on both updated and new items, so an existing item placed under a
            // different parent in the input is re-parented.
            itemEntity.SetParentId(parentItemId);

            if (!item.Images.IsNullOrEmpty())
            {
                // Item images are attached to the form itself, not to the item.
                CreateImageToForm(item.Images, entity);
            }

            if (item.Children.IsNullOrEmpty() == false)
            {
                SetStoreFormItemDetails(item.Children, entity, parentItemId: itemEntity.Id);
            }
        }
    }

    /// <summary>
    /// Validates the input by form type, then creates the form. Check-type forms are rejected
    /// outright. Out-store forms need the out-store policy, a SKU on every item and the tenant's
    /// direct out-store setting unless a request form is given, and they carry a StoreFormId
    /// exactly when they are a return type. In-store forms need the in-store policy, the direct
    /// in-store setting unless a request form is given, a shelf on every item, and an existing
    /// product whose category the shelf accepts.
    /// </summary>
    [Authorize("SparePartManagement.StoreForms")]
    public virtual async Task<StoreFormDto> CreateAsync(StoreFormCreateDto input)
    {
        if (input.FormType.IsCheckType())
        {
            throw new UserFriendlyException(L["TheOperationIsNotAllowed"]);
        }

        //出库
        if (input.FormType.IsOutStore())
        {
            //需要验证创建出库单的权限
            await CheckPolicyAsync("SparePartManagement.StoreForms.CreateOutStore").ConfigureAwait(false);

            // Out-store items must already name a concrete SKU here; CreateWithoutAuthAsync
            // resolves missing SKUs instead of rejecting them.
            if (input.Items.Any(x => x.ProductSkuId.HasValue == false))
            {
                throw new UserFriendlyException(L["ProductSkuIdCannotBeNull"]);
            }
            // The tenant setting is lower-cased and compared with "true", and a missing setting
            // becomes an empty string, so direct out-store is blocked unless the setting is
            // explicitly enabled.
            if (input.RequestFormId == null)
            {
                //判断出库是否可以直接出库
                if ((await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.OutStoreDirectIsEnabled").ConfigureAwait(false) ?? "").ToLower() != "true")
                {
                    throw new UserFriendlyException(L["OutStoreDirectIsNotEnabled"]);
                }
            }
            // Together with the next check, this makes StoreFormId required for ReturnOutStore and
            // ReturnOutStoreMaterial and forbidden for every other out-store type.
            if (input.FormType == StoreFormType.ReturnOutStore || input.FormType == StoreFormType.ReturnOutStoreMaterial)
            {
                if (input.StoreFormId == null)
                {
                    throw new UserFriendlyException(L["PleaseSelectTheOutStoreForm"]);
                }
            }
            if (input.StoreFormId != null && input.FormType != StoreFormType.ReturnOutStore && input.FormType != StoreFormType.ReturnOutStoreMaterial)
            {
                throw new UserFriendlyException(L["PleaseDonotSelectTheOutStoreForm"]);
            }
        }

        //入库
        if (input.FormType.IsInStore())
        {
            //需要验证创建入库单的权限
            await CheckPolicyAsync("SparePartManagement.StoreForms.CreateInStore").ConfigureAwait(false);

            if (input.RequestFormId == null)
            {
                //判断入库是否可以直接入库
                if ((await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.InStoreDirectIsEnabled").ConfigureAwait(false) ?? "").ToLower() != "true")
                {
                    throw new UserFriendlyException(L["InStoreDirectIsNotEnabled"]);
                }
            }

            //库位产品类别检查
            List<Product> products = new List<Product>();
            // The products list caches lookups, so repeated ProductIds in one form query the
            // repository once; for example, three lines for the same product make one query.
            foreach (var item in input.Items)
            {
                if (!item.ShelfId.HasValue)
                {
                    throw new UserFriendlyException("请指定库位！");
                }
                var product = products.FirstOrDefault(x => x.Id == item.ProductId);
                if (product == null)
                {
                    product = (await _productRepository.FindByIdAndNoTracking(item.ProductId).ConfigureAwait(false));
                }
                if (product != null)
                {
                    // AddIfNotContains keeps the cache free of duplicates when the product came
                    // from the list itself.
                    products.AddIfNotContains(x => product.Id == x.Id, () => product);
                }
                else
                {
                    throw new UserFriendlyException(L["ProductNotFound"]);
                }

                //包含产品类别，才验证库位
                if (product.ProductCategoryId.HasValue)
                {
                    // Only products with a category are checked against the shelf's allowed
                    // categories; products without a category pass on any shelf.
                    await _storeRoomAreaManager.CheckCategoryAsync(item.ShelfId.Value, product.ProductCategoryId.Value).ConfigureAwait(false);
                }
            }
        }

        // When a form comes from a request form, an existing draft for the same request blocks
        // creation, so at most one pending draft exists per request form. Submitted forms do not
        // count toward this limit.
        if (input.RequestFormId.HasValue)
        {
            //物资需求单在入库和出库单过程中，只允许有一张生成的单据
            if (await _storeFormRepository.AnyAsync(x => x.RequestFormId == input.RequestFormId && x.IsDraft).ConfigureAwait(false))
            {
                throw new UserFriendlyException("请勿重复操作！");
            }
        }

        // All checks above must pass before any entity is built or saved.
        var entity = await CreateStoreFromAsync(input).ConfigureAwait(false);

        // The DTO is returned without the creator name, because loadDetails defaults to false.
        return await MapToGetOutPutDtoAsync(entity).ConfigureAwait(false);
    }

    /// <summary>
    /// Follows CreateAsync but without the in-store and out-store policy checks, and out-store
    /// items without a SKU are resolved instead of rejected. Items with a SKU take its room and
    /// shelf. Items without one are planned by the SKU manager from product, room and quantity,
    /// which can split one line into several SKU lines.
    /// </summary>
    [Authorize("SparePartManagement.StoreForms")]
    public virtual async Task<StoreFormDto> CreateWithoutAuthAsync(StoreFormCreateDto input)
    {
        if (input.FormType.IsCheckType())
        {
            throw new UserFriendlyException(L["TheOperationIsNotAllowed"]);
        }

        //出库
        if (input.FormType.IsOutStore())
        {
            //构造是否为自动转换出库类型
            List<StoreFormItemCreateDto> newStoreFormItemCreateDto = new List<StoreFormItemCreateDto>();


            foreach (var item in input.Items)
            {
                //检查是否库房自动转库位出库，如果存在库房自动转库位出库，则执行自动转库位出库，否则执行所指定的库位出库操作
                //转换库房出库为库位出库
                if (item.ProductSkuId != null)
                {
                    // GetAsync throws if the SKU does not exist, and the item's room and shelf are
                    // overwritten with the SKU's whatever the client sent.
                    var productSku = await _productSkuRepository.GetAsync(item.ProductSkuId.Value).ConfigureAwait(false);
                    item.ProductSkuId = productSku.Id;
                    item.RoomId = productSku.RoomId;
                    item.ShelfId = productSku.ShelfId;
                }
                else
                {
                    // The result holds a plan of SKU quantities in SkuOutNums and, in RemainNum,
                    // the quantity that no SKU could cover.
                    var result = await _productSkuManager.TryOutStoreAsync(item.ProductId, item.RoomId, item.Num).ConfigureAwait(false);
                    // Any shortfall on any line turns the whole form into a draft, so it is saved
                    // without stock processing.
                    if (result.RemainNum > 0)
                    {
                        //转换的数量不够，设置改单据属性为草稿
                        input.IsDraft = true;
                    }
                    //如果要反转化的产品数有多个，则自动取第一次出库计划。
                    item.ProductSkuId = result.SkuOutNums.First().ProductSku.Id;
                    // The original line takes the first plan entry's SKU, quantity, room and
                    // shelf; LINQ's First throws if the plan is empty.
                    item.Num = result.SkuOutNums.First().Num;
                    item.RoomId = result.SkuOutNums.First().ProductSku.RoomId;
                    item.ShelfId = result.SkuOutNums.First().ProductSku.ShelfId;

                    //循环创建出库计划形成多条记录
                    foreach (var skuOutNum in result.SkuOutNums)
                    {
                        // Every other plan entry becomes an extra line marked as automatic
                        // out-store, with the product and must-return flag copied. For example, 10
                        // requested and a plan of SKU A 6 and SKU B 4: the original line becomes A
                        // with 6, and a new line B with 4 is added.
                        if (item.ProductSkuId != skuOutNum.ProductSku.Id)
                        {
                            newStoreFormItemCreateDto.Add(new StoreFormItemCreateDto
                            {
                                Id = null,
                                ProductId = item.ProductId,
                                StoreFormItemId = null,
                                IsReturned = false,
                                IsMustReturned = item.IsMustReturned,
                                Num = skuOutNum.Num,
                                Remark = "自动出库",
                                ProductionDate = null,
                                ProductSkuId = skuOutNum.ProductSku.Id,
                                RoomId = skuOutNum.ProductSku.RoomId,
                                ShelfId = skuOutNum.ProductSku.ShelfId,
                                NumBefore = null,
                                Images = new List<FileDescriptor>(),
                                AssetCodes = null,
                                Children = null
                            });
                        }
                    }
                }
            }

            // New lines are appended only after the loop, so input.Items is not modified while it
            // is being enumerated.
            input.Items.AddRange(newStoreFormItemCreateDto);

            // Same tenant setting rule for direct out-store as in CreateAsync, applied after SKU
            // resolution.
            if (input.RequestFormId == null)
            {
                //判断出库是否可以直接出库
                if ((await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.OutStoreDirectIsEnabled").ConfigureAwait(false) ?? "").ToLower() != "true")
                {
                    throw new UserFriendlyException(L["OutStoreDirectIsNotEnabled"]);
                }
            }
            if (input.FormType == StoreFormType.ReturnOutStore || input.FormType == StoreFormType.ReturnOutStoreMaterial)
            {
                if (input.StoreFormId == null)
                {
                    throw new UserFriendlyException(L["PleaseSelectTheOutStoreForm"]);
                }
            }
            if (input.StoreFormId != null && input.FormType != StoreFormType.ReturnOutStore && input.FormType != StoreFormType.ReturnOutStoreMaterial)
            {
                throw new UserFriendlyException(L["PleaseDonotSelectTheOutStoreForm"]);
            }
        }

        //入库
        if (input.FormType.IsInStore())
        {
            if (input.RequestFormId == null)
            {
                //判断入库是否可以直接入库
                if ((await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.InStoreDirectIsEnabled").ConfigureAwait(false) ?? "").ToLower() != "true")
                {
                    throw new UserFriendlyException(L["InStoreDirectIsNotEnabled"]);
                }
            }

            //库位产品类别检查
            List<Product> products = new List<Product>();
            // In-store validation here matches CreateAsync, including the shelf requirement and
            // the product category check.
            foreach (var item in input.Items)
            {
                if (!item.ShelfId.HasValue)
                {
                    throw new UserFriendlyException("请指定库位！");
                }
                var product = products.FirstOrDefault(x => x.Id == item.ProductId);
                if (product == null)
                {
                    product = (await _productRepository.FindByIdAndNoTracking(item.ProductId).ConfigureAwait(false));
                }
                if (product != null)
                {
                    products.AddIfNotContains(x => product.Id == x.Id, () => product);
                }
                else
                {
                    throw new UserFriendlyException(L["ProductNotFound"]);
                }

                //包含产品类别，才验证库位
                if (product.ProductCategoryId.HasValue)
                {
                    await _storeRoomAreaManager.CheckCategoryAsync(item.ShelfId.Value, product.ProductCategoryId.Value).ConfigureAwait(false);
                }
            }
        }

        // Same one-draft-per-request-form rule as CreateAsync.
        if (input.RequestFormId.HasValue)
        {
            //物资需求单在入库和出库单过程中，只允许有一张生成的单据
            if (await _storeFormRepository.AnyAsync(x => x.RequestFormId == input.RequestFormId && x.IsDraft).ConfigureAwait(false))
            {
                throw new UserFriendlyException("请勿重复操作！");
            }
        }

        var entity = await CreateStoreFromAsync(input).ConfigureAwait(false);

        return await MapToGetOutPutDtoAsync(entity).ConfigureAwait(false);
    }

    /// <summary>
    /// Edits a draft form and runs stock processing when the update submits it. Only the creator
    /// may edit a form that has a creator, and forms already submitted are refused. Validation by
    /// form type repeats CreateAsync's rules. The input is then mapped onto the loaded entity,
    /// images are appended, items merged, devices relinked and the form saved, and ToCheckStore
    /// runs if the form is no longer a draft.
    /// </summary>
    [Authorize("SparePartManagement.StoreForms")]
    public virtual async Task<StoreFormDto> UpdateAsync(Guid id, StoreFormUpdateDto input)
    {
        // GetAsync throws when no form has this id.
        var entity = await _storeFormRepository.GetAsync(id).ConfigureAwait(false);
        // A form with no creator id skips the ownership check and can be edited by anyone who
        // passes the checks below.
        if (entity.CreatorId.HasValue)
        {
            //判断只有本人才可修改本人的单据，其他人无权限操作
            if (this.CurrentUser.GetId() != entity.CreatorId.Value)
            {
                throw new UserFriendlyException("你没有权限操作当前单据！");
            }
        }
        // A form whose IsDraft is false has already gone through stock processing, so further
        // edits are refused.
        if (entity.IsDraft == false)
        {
            throw new UserFriendlyException("当前单据已经提交，不允许再次调整");
        }
        if (input.FormType.IsCheckType())
        {
            throw new UserFriendlyException(L["TheOperationIsNotAllowed"]);
        }
        //出库
        if (input.FormType.IsOutStore())
        {
            //需要验证创建出库单的权限
            await CheckPolicyAsync("SparePartManagement.StoreForms.CreateOutStore").ConfigureAwait(false);

            if (input.Items.Any(x => x.ProductSkuId.HasValue == false))
            {
                throw new UserFriendlyException(L["ProductSkuIdCannotBeNull"]);
            }
            if (input.RequestFormId == null)
            {
                //判断出库是否可以直接出库
                if ((await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.OutStoreDirectIsEnabled").ConfigureAwait(false) ?? "").ToLower() != "true")
                {
                    throw new UserFriendlyException(L["OutStoreDirectIsNotEnabled"]);
                }
            }
            if (input.FormType == StoreFormType.ReturnOutStore || input.FormType == StoreFormType.ReturnOutStoreMaterial)
            {
                if (input.StoreFormId == null)
                {
                    throw new UserFriendlyException(L["PleaseSelectTheOutStoreForm"]);
                }
            }
            if (input.StoreFormId != null && input.FormType != StoreFormType.ReturnOutStore && input.FormType != StoreFormType.ReturnOutStoreMaterial)
            {
                throw new UserFriendlyException(L["PleaseDonotSelectTheOutStoreForm"]);
            }
        }

        //入库
        if (input.FormType.IsInStore())
        {
            //需要验证创建入库单的权限
            await CheckPolicyAsync("SparePartManagement.StoreForms.CreateInStore").ConfigureAwait(false);

            if (input.RequestFormId == null)
            {
                //判断入库是否可以直接入库
                if ((await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.InStoreDirectIsEnabled").ConfigureAwait(false) ?? "").ToLower() != "true")
                {
                    throw new UserFriendlyException(L["InStoreDirectIsNotEnabled"]);
                }
            }
            //库位产品类别检查
            List<Product> products = new List<Product>();
            foreach (var item in input.Items)
            {
                if (!item.ShelfId.HasValue)
                {
                    throw new UserFriendlyException("请指定库位！");
                }
                var product = products.FirstOrDefault(x => x.Id == item.ProductId);
                if (product == null)
                {
                    product = (await _productRepository.FindByIdAndNoTracking(item.ProductId).ConfigureAwait(false));
                }
                if (product != null)
                {
                    products.AddIfNotContains(x => product.Id == x.Id, () => product);
                }
                else
                {
                    throw new UserFriendlyException(L["ProductNotFound"]);
                }

                //包含产品类别，才验证库位
                if (product.ProductCategoryId.HasValue)
                {
                    await _storeRoomAreaManager.CheckCategoryAsync(item.ShelfId.Value, product.ProductCategoryId.Value).ConfigureAwait(false);
                }
            }

        }

        entity = ObjectMapper.Map(input, entity);
        // Operation time defaults to now when absent. OperatorName is always reset to the current
        // user's name, unlike creation, where a name from the input is kept.
        entity.OperationTime = input.OperationTime.HasValue ? input.OperationTime.Value : Clock.Now;
        entity.OperatorName = CurrentUser.GetFullName();
        entity.OrganizationUnitId = input.OrganizationUnitId;
        entity.OrganizationUnitDisplay = input.OrganizationUnitDisplay;

        // Images are only appended, so images already on the form stay.
        if (input.Images.IsNullOrEmpty() == false)
        {
            CreateImageToForm(input.Images, entity);
        }

        // Items missing from the input are removed at each level, so the input must carry the
        // complete item list, not just changed lines.
        SetStoreFormItemDetails(input.Items, entity);

        //关联设备
        await LazyServiceProvider.LazyGetRequiredService<DeviceFormsHelper>().LinkToDeviceAsync(entity).ConfigureAwait(false);

        entity = await _storeFormRepository.UpdateAsync(entity).ConfigureAwait(false);

        await CurrentUnitOfWork.SaveChangesAsync().ConfigureAwait(false);

        //非草稿状态，生成库存记录
        if (entity.IsDraft == false)
        {
            // The update DTO is accepted where ToCheckStore expects a StoreFormCreateDto, so its
            // StoreFormId and item links drive the same return handling as on creation.
            entity = await ToCheckStore(input, entity).ConfigureAwait(false);
        }

        return await MapToGetOutPutDtoAsync(entity).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds one form image per descriptor, copying token, name, size, content type and signature
    /// flag.
    /// </summary>
    private static void CreateImageToForm(List<FileDescriptor> images, StoreForm entity)
    {
        foreach (var item in images)
        {
            entity.AddImage(
                fileToken: item.FileToken,
                fileName: item.FileName,
                fileSize: item.FileSize,
                fileContentType: item.FileContentType,
                isSignature: item.IsSignature);
        }
    }

    /// <summary>
    /// Forms created from a request form cannot be deleted; any other form is removed through the
    /// repository. GetAsync first throws for an unknown id.
    /// </summary>
    [Authorize("SparePartManagement.StoreForms.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        var entity = await _storeFormRepository.GetAsync(id).ConfigureAwait(false);
        if (entity.RequestFormId.HasValue)
        {
            throw new UserFriendlyException(L["StoreFormCanNotAllowDeleteMessage"]);
        }

        await _storeFormRepository.DeleteAsync(id).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes each id in order inside one unit of work. If any form in the batch is linked to a
    /// request form, its exception stops the loop and the unit of work, so earlier deletions in the
    /// same batch are not committed.
    /// </summary>
    [UnitOfWork]
    [Authorize("SparePartManagement.StoreForms.Delete")]
    public override async Task DeleteBatchAsync(DeleteBatchDto input)
    {
        foreach (var id in input.Ids)
        {
            await DeleteAsync(id).ConfigureAwait(false);
        }
    }

    [Authorize("SparePartManagement.StoreForms")]
    public virtual async Task<StoreFormDto> GetAsync(Guid id, bool isLoadDetail = true)
    {
        // The soft-delete filter is turned off so deleted forms can still be fetched by id.
        using (DataFilter.Disable<ISoftDelete>())
        {
            // isLoadDetail chooses between the repository's default load and a load with
            // includeDetails false; both paths fill in the creator name.
            if (isLoadDetail)
            {
                var entity = await _storeFormRepository.GetAsync(id).ConfigureAwait(false);

                return await MapToGetOutPutDtoAsync(entity, true).ConfigureAwait(false);
            }
            else
            {
                var entity = await _storeFormRepository.GetAsync(x => x.Id == id, false).ConfigureAwait(false);

                return await MapToGetOutPutDtoAsync(entity, true).ConfigureAwait(false);
            }
        }

    }

    /// <summary>
    /// Turns ReturnState into three nullable flags, then runs the count and page queries with
    /// identical filters. TotalCount counts every match, while Items holds one page mapped with
    /// creator names.
    /// </summary>
    [Authorize("SparePartManagement.StoreForms")]
    public virtual async Task<PagedResultDto<StoreFormDto>> GetListAsync(GetStoreFormsInput input)
    {
        //替换返回到参数
        SetReturnStateparams(input.ReturnState, out var isNeedReturn, out var isReturned, out var isReturnedMaterial);

        var totalCount = await _storeFormRepository
       .GetCountAsync(
           input.FilterText,
           input.Batch,
           input.RequestFormId,
           input.FormTypes,
           input.OperatorId,
           input.OperationTimeMin,
           input.OperationTimeMax,
           input.RoomId,
           input.OrganizationUnitId,
           isReturned,
           isNeedReturn,
           isReturnedMaterial,
           input.CreatorId,
           input.AssetCodes,
           input.DeviceId,
           input.IsInvalid
           ).ConfigureAwait(false);

        var items = await _storeFormRepository
            .GetListAsync(
                input.FilterText,
                input.Batch,
                input.RequestFormId,
                input.FormTypes,
                input.OperatorId,
                input.OperationTimeMin,
                input.OperationTimeMax,
                input.RoomId,
                input.OrganizationUnitId,
                isReturned,
                isNeedReturn,
                isReturnedMaterial,
                input.CreatorId,
                input.AssetCodes,
                input.DeviceId,
                input.IsInvalid,
                input.Sorting,
                input.MaxResultCount,
                input.SkipCount,
                loadDetails: true
                ).ConfigureAwait(false);

        return new PagedResultDto<StoreFormDto>
        {
            TotalCount = totalCount,
            Items = await MapToGetListDtoAsync(items).ConfigureAwait(false)
        };
    }

    /// <summary>
    /// Issues a random token of 32 hex digits (Guid format N) and stores it for 30 seconds, which
    /// is how long the caller has to use it.
    /// </summary>
    public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        var token = Guid.NewGuid().ToString("N");

        await _excelDownloadTokenCache.SetAsync(
            token,
            new StoreFormExcelDownloadTokenCacheItem { Token = token },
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
    /// Builds the in-store import template. The template workbook must exist in the working
    /// directory. A sheet listing every storeroom and area is added, and the result is written to a
    /// Guid-named file under Temp whose path is returned. On any failure the temp file is deleted
    /// and the exception rethrown.
    /// </summary>
    public virtual async Task<FileDto> GetImportTemplateAsync()
    {
        string currentDirectory = Environment.CurrentDirectory;
        //从程序目录下的模板中复制出临时文件
        string templatePath = System.IO.Path.Combine(currentDirectory, "instore-template.xlsx");
        if (!File.Exists(templatePath))
        {
            throw new UserFriendlyException("入库数据导入模板不存在！");
        }
        string tempDirectory = Path.Combine(currentDirectory, "Temp");
        DirectoryHelper.CreateIfNotExists(tempDirectory);
        string tempPath = Path.Combine(tempDirectory, GuidGenerator.Create().ToString());
        try
        {
            // The copy creates the temp file first and SaveAs below overwrites it with the
            // modified workbook. The template is opened but only saved under the temp path, so it
            // stays unchanged.
            File.Copy(templatePath, tempPath);

            //读取excel并修改后写入临时文件
            using (var package = new ExcelPackage(new FileInfo(templatePath)))
            {
                await SetStoreRoomsAndAreasToExcel(package).ConfigureAwait(false);
                //使用临时路径写入
                package.SaveAs(new FileInfo(tempPath));
            }
        }
        catch (Exception ex)
        {
            //删除临时文件
            FileHelper.DeleteIfExists(tempPath);
            // The error is logged and rethrown, so the caller still receives the original
            // exception.
            Logger.LogException(ex);
            throw;
        }

        // The file name is the bare Guid with no extension; the content type tells the client it
        // is an xlsx workbook.
        return new FileDto
        {
            FilePath = tempPath,
            FileName = Path.GetFileName(tempPath),
            FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
        };
    }

    /// <summary>
    /// Adds a sheet with a merged title row, a bold five-column header row, and one row per
    /// storeroom area starting at row 3. Rooms come in repository order and each room's areas are
    /// sorted by code. The counter i runs across all rooms so rows stay contiguous. Example: room
    /// R1 with areas A2 and A1, then room R2 with B1, gives row 3 R1/A1, row 4 R1/A2, row 5 R2/B1.
    /// </summary>
    private async Task SetStoreRoomsAndAreasToExcel(ExcelPackage package)
    {
        ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("库房库位数据");
        worksheet.Name = "库房库位数据";
        worksheet.Cells[1, 1, 1, 5].Merge = true;
        worksheet.Cells[1, 1, 1, 5].Value = "库房库位数据";
        worksheet.Cells[1, 1, 1, 5].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

        worksheet.Cells[2, 1, 2, 5].Style.Font.Bold = true;
        worksheet.Cells[2, 1].Value = "库房编码";
        worksheet.Cells[2, 2].Value = "库房名称";
        worksheet.Cells[2, 3].Value = "库位编码";
        worksheet.Cells[2, 4].Value = "库位名称";
        worksheet.Cells[2, 5].Value = "库位全称";
        var list = await this._storeRoomRepository.GetListAsync().ConfigureAwait(false);
        int i = 0;
        foreach (var item in list)
        {
            // Areas are loaded per room with a null first filter, one query per room; a room with
            // no areas adds no rows.
            var areaList = await _storeRoomAreaRepository.GetListAsync(null, item.Id).ConfigureAwait(false);
            areaList = areaList.OrderBy(x => x.RoomId).ThenBy(x => x.Code).ToList();
            foreach (var subItem in areaList.ToList())
            {
                worksheet.Cells[2 + i + 1, 1].Value = item.Code;
                worksheet.Cells[2 + i + 1, 2].Value = item.Name;
                worksheet.Cells[2 + i + 1, 3].Value = subItem.Code;
                worksheet.Cells[2 + i + 1, 4].Value = subItem.AreaName;
                worksheet.Cells[2 + i + 1, 5].Value = subItem.FullName;
                i++;
            }
        }
    }

    /// <summary>
    /// Returns a user's full name through the export cache, looking the user up only on a cache
    /// miss. Entries expire one minute after they are added, and an unknown user is cached with a
    /// null name.
    /// </summary>
    private async Task<string> GetExcelDataForUserNameAsync(Guid id)
    {
        var item = await _excelDataCache.GetOrAddAsync(
        id.ToString(),
        async () =>
        {
            var user = await _hdUserAppService.FindByIdAsync(id).ConfigureAwait(false);
            return new StoreFormExcelExportDataCacheItem { obj = user?.GetFullName() };
        },
            () => new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(1)
            }).ConfigureAwait(false);

        return item.obj;
    }

    /// <summary>
    /// Returns a base-data entry's name through the same cache, with a 30-second sliding expiry, so
    /// repeated reads keep the entry alive.
    /// </summary>
    private async Task<string> GetExcelDataForPositionAsync(Guid id)
    {
        var item = await _excelDataCache.GetOrAddAsync(
        id.ToString(),
        async () =>
        {
            var position = await _baseDataAppService.GetAsync(id).ConfigureAwait(false);
            return new StoreFormExcelExportDataCacheItem { obj = position?.Name };
        },
            () => new DistributedCacheEntryOptions
            {
                SlidingExpiration = TimeSpan.FromSeconds(30)
            }).ConfigureAwait(false);

        return item.obj;
    }

    /// <summary>
    /// Builds the text room name, a dash, then the area's full name for a storeroom area id, and
    /// caches it with a 30-second sliding expiry.
    /// </summary>
    private async Task<string> GetExcelDataForStoreRoomAsync(Guid id)
    {
        var item = await _excelDataCache.GetOrAddAsync(
        id.ToString(),
        async () =>
        {
            var roomArea = await _storeRoomAreaRepository.GetAsync(x => x.Id == id).ConfigureAwait(false);
            var storeRoomAreaName = roomArea?.FullName;
            var storeRoomName = (await _storeRoomRepository.GetAsync(roomArea.RoomId).ConfigureAwait(false))?.Name;

            return new StoreFormExcelExportDataCacheItem { obj = storeRoomName + "-" + storeRoomAreaName };
        },
            () => new DistributedCacheEntryOptions
            {
                SlidingExpiration = TimeSpan.FromSeconds(30)
            }).ConfigureAwait(false);

        return item.obj;
    }

    /// <summary>
    /// Checks every imported row, resolving product, room and area codes to ids, and collects
    /// errors with sheet row numbers instead of stopping at the first bad row. Only when all rows
    /// are valid does it build one ReceiveInStore form from them and create it through
    /// CreateStoreFromAsync. A failure during creation is logged and returned as an error. The
    /// input rows are changed in place: their code fields end up holding Guid strings.
    /// </summary>
    public virtual async Task<ImportStoreFromItemResultDto> ImportAsync(List<ImportStoreFromItemInput> items)
    {
        ImportStoreFromItemResultDto result = ImportStoreFromItemResultDto.Success;
        List<Product> products = new List<Product>();
        List<StoreRoom> rooms = new List<StoreRoom>();
        List<StoreRoomArea> roomAreas = new List<StoreRoomArea>();
        // Data rows start at sheet row 3, so list index 0 is reported as row 3 and index 5 as row
        // 8.
        int startIdx = 3;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Products, rooms and areas already found are kept in local lists, so repeated codes
            // are looked up once.
            var product = products.FirstOrDefault(x => x.ProductCode == item.ProductCode);
            if (product is null)
            {
                product = await this._productRepository.FindByCodeAsync(item.ProductCode).ConfigureAwait(false);
            }
            if (product is null)
            {
                result.AddError($"第{i + startIdx}行备件不存在！");
                // continue skips the remaining checks for the row, so each row reports at most one
                // error.
                continue;
            }
            products.AddIfNotContains(product);
            // ProductCode is overwritten with the product id text so the form-building loop below
            // can parse it; RoomCode and RoomAreaCode get the same treatment.
            item.ProductCode = product.Id.ToString();
            var room = rooms.FirstOrDefault(x => x.Code == item.RoomCode);
            if (room is null)
            {
                room = await this._storeRoomRepository.FindAsync(x => x.Code == item.RoomCode).ConfigureAwait(false);
            }
            if (room is null)
            {
                result.AddError($"第{i + startIdx}行库房不存在！");
                continue;
            }
            rooms.AddIfNotContains(room);
            item.RoomCode = room.Id.ToString();
            StoreRoomArea roomArea;
            // RoomAreaCode may hold either an area's full name or its code. Lookup tries full name
            // then code in the local list, then the same two in the repository; blank full names
            // never match.
            roomArea = roomAreas.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.FullName) && x.FullName == item.RoomAreaCode);
            if (roomArea is null)
            {
                roomArea = roomAreas.FirstOrDefault(x => x.Code == item.RoomAreaCode);
            }
            if (roomArea is null)
            {
                roomArea = await this._storeRoomAreaRepository.FindAsync(x => !string.IsNullOrWhiteSpace(x.FullName) && x.FullName == item.RoomAreaCode).ConfigureAwait(false);
                if (roomArea is null)
                {
                    roomArea = await this._storeRoomAreaRepository.FindAsync(x => x.Code == item.RoomAreaCode).ConfigureAwait(false);
                }
            }
            if (roomArea is null)
            {
                result.AddError($"第{i + startIdx}行货架不存在！");
                continue;
            }
            // An area that belongs to another room is rejected, for example a code that exists
            // only in room B on a row for room A.
            if (roomArea.RoomId != room.Id)
            {
                result.AddError($"第{i + startIdx}行货架不在仓库{room.Name}中！");
                continue;
            }
            roomAreas.AddIfNotContains(roomArea);
            item.RoomAreaCode = roomArea.Id.ToString();
            if (product.ProductCategoryId.HasValue)
            {
                // Area categories are loaded only when the product has a category. An area with no
                // categories accepts any product; otherwise the product's category must be in the
                // area's list.
                await this._storeRoomAreaRepository.EnsureCollectionLoadedAsync(roomArea, x => x.ProductCategories).ConfigureAwait(false);
                if (roomArea.ProductCategories.Any() && !roomArea.ProductCategories.Select(x => x.ProductCategoryId).ToList().Contains(product.ProductCategoryId.Value))
                {
                    result.AddError($"第{i + startIdx}行备件不能存入当前库位,请检查当前库位可存入类别!");
                }
            }
        }
        // Any error aborts the whole import, so no form is created even for the valid rows.
        if (!result.Successed){
            return result;
        }
        // One form holds all rows and has no request form. It goes straight to
        // CreateStoreFromAsync, so CreateAsync's policy and tenant-setting checks are not part of
        // this path.
        var requestInput = new StoreFormCreateDto()
        {
            RequestFormId = null,
            RequestFormIsCompleted = false,
            FormType = StoreFormType.ReceiveInStore,
            Remark = null,
            Images = new List<FileDescriptor>(),
            Items = new List<StoreFormItemCreateDto>(),
            Title = "导入入库",
            StoreFormId = null,
            ReturnIsCompleted = false,
            OperatorId = CurrentUser.GetId(),
            OperatorName = CurrentUser.GetFullName(),
            OperationTime = DateTime.Now,
            OrganizationUnitId = null,
            OrganizationUnitDisplay = null
        };
        // Guid.Parse succeeds on these fields because the loop above replaced every code with an
        // id string, and execution only reaches here when no row failed.
        foreach (var item in items)
        {
            requestInput.Items.Add(new StoreFormItemCreateDto
            {
                ProductId = Guid.Parse(item.ProductCode),
                StoreFormItemId = null,
                IsReturned = false,
                IsMustReturned = item.IsMustReturned,
                Num = item.Num,
                Remark = item.Remark,
                ProductionDate = item.ProductionDate,
                ProductSkuId = null,
                RoomId = Guid.Parse(item.RoomCode),
                ShelfId = Guid.Parse(item.RoomAreaCode),
                NumBefore = null,
                Images = new List<FileDescriptor>(),
                AssetCodes = null,
            });
        }
        // Exceptions from form creation are added to the result and logged instead of being thrown
        // to the caller.
        try
        {
            var entity = await this.CreateStoreFromAsync(requestInput).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            result.AddError(ex.Message);
            this.Logger.LogException(ex);
            return result;
        }
        return result;
    }


    /// <summary>
    /// 获取备件出入库历史记录
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    /// <exception cref="UserFriendlyException"></exception>
    [Authorize("SparePartManagement.StoreForms")]
    public async Task<FileDto> GetFormHistoryAsExcelFileAsync(StoreFormByProductExcelDownloadInput input)
    {
        // Uses the same temp-file pattern as the import template, but with the history template,
        // whose first sheet is filled with one row per form that contains the product.
        string currentDirectory = Environment.CurrentDirectory;
        //从程序目录下的模板中复制出临时文件
        string templatePath = System.IO.Path.Combine(currentDirectory, "备件出入库历史记录模板.xlsx");
        if (!File.Exists(templatePath))
        {
            throw new UserFriendlyException("备件出入库历史记录模板不存在！");
        }
        string tempDirectory = Path.Combine(currentDirectory, "Temp");
        DirectoryHelper.CreateIfNotExists(tempDirectory);
        string tempPath = Path.Combine(tempDirectory, GuidGenerator.Create().ToString());
        try
        {
            // The temp copy exists before saving, so the catch block has a file to delete if
            // filling the sheet fails.
            File.Copy(templatePath, tempPath);

            //读取excel并修改后写入临时文件
            using (var package = new ExcelPackage(new FileInfo(templatePath)))
            {
                await SetProductStoreFromsToExcel(package, input).ConfigureAwait(false);
                //使用临时路径写入
                package.SaveAs(new FileInfo(tempPath));
            }
        }
        catch (Exception ex)
        {
            //删除临时文件
            FileHelper.DeleteIfExists(tempPath);
            Logger.LogException(ex);
            throw;
        }

        return new FileDto
        {
            FilePath = tempPath,
            FileName = Path.GetFileName(tempPath),
            FileType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
        };
    }

    /// <summary>
    /// Fills the first sheet from row 2 with one row per form returned for the product and time
    /// range. Each row takes name, specification and unit from the first item for the product,
    /// while the quantity sums every line for that product in the form. If the product's Unit text
    /// is a Guid of a known unit, the unit's name is shown; otherwise the raw text is kept.
    /// </summary>
    private async Task SetProductStoreFromsToExcel(ExcelPackage package, StoreFormByProductExcelDownloadInput input)
    {
        var items = await _storeFormRepository
            .GetListByProductAsync(input.ProductId, input.OperateBeginTime, input.OperateEndTime, loadDetails: true).ConfigureAwait(false);
        ExcelWorksheet worksheet = package.Workbook.Worksheets[0];

        // All units are loaded once into a dictionary, so each row's unit lookup happens in
        // memory.
        var unitsDic = (await _unitRepository.GetQueryableAsync().ConfigureAwait(false)).ToDictionary(x => x.Id, x => x);
        for (int i = 0; i < items.Count; i++)
        {
            var form = items[i].Form;
            // The query is by product, so each returned form is expected to hold an item for it,
            // and First takes the earliest such item.
            var storeItem = form.Items.First(x => x.ProductId == input.ProductId);
            string unitName = storeItem.Product.Unit;
            Guid.TryParse(storeItem.Product.Unit, out Guid unitId);
            if (unitsDic.ContainsKey(unitId))
            {
                unitName = unitsDic[unitId].UnitName;
            }
            var rowIndex = 2 + i;
            worksheet.Cells[rowIndex, 1].Value = storeItem.Product.Name;
            worksheet.Cells[rowIndex, 2].Value = storeItem.Product.Specification;
            worksheet.Cells[rowIndex, 3].Value = form.FormType.GetDescription();
            // Example: two lines of 1.5 and 2 with unit box give "3.5 (box)"; the 0.## format
            // drops trailing zeros, so 4.00 prints as 4.
            worksheet.Cells[rowIndex, 4].Value = $"{form.Items.Where(x => x.ProductId == input.ProductId).Sum(x => x.Num).ToString("0.##")} ({unitName})";
            worksheet.Cells[rowIndex, 5].Value = $"{form.OperationTime.ToString("yyyy-MM-dd HH:mm:ss")}";
            worksheet.Cells[rowIndex, 6].Value = $"{form.OperatorName}";
        }
    }

    /// <summary>
    /// 根据申请单生成的
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<ListResultDto<StoreFormDto>> GetByRequestFormAsync(GetByRequestFormInput input)
    {
        // Filters by request form, by IsDraft only when the input flag is true, and by form types
        // only when some are given. With IsDraft false, drafts and submitted forms both come back.
        var queryable = (await _storeFormRepository.GetQueryableAsync().ConfigureAwait(false))
         .Where(x => x.RequestFormId == input.RequestFormId)
         .WhereIf(input.IsDraft, x => x.IsDraft);

        if (input.FormTypes.IsNullOrEmpty() == false)
        {
            queryable = queryable.Where(x => input.FormTypes.Contains(x.FormType));
        }

        var items = await base.AsyncExecuter.ToListAsync(queryable).ConfigureAwait(false);

        return new ListResultDto<StoreFormDto>(await MapToGetListDtoAsync(items).ConfigureAwait(false));
    }

    [Authorize("SparePartManagement.StoreForms.Cancel")]
    public async Task CancelAsync(Guid id)
    {
        // Only the most recent form, as the repository's GetLastOrNullAsync defines it, may be
        // cancelled. The manager performs the cancellation and records the current user.
        var last = await _storeFormRepository.GetLastOrNullAsync().ConfigureAwait(false);
        if (last.Id != id)
        {
            throw new UserFriendlyException("只能作废最近一条记录");
        }
        await _storeFormManager.CancelAsync(id, CurrentUser.GetId()).ConfigureAwait(false);
    }

    /// <summary>
    /// 根据产品Id、库房Id获取预出库和预入库的出入库记录
    /// 假如库房Id为null则查询全部的预出库和预入库的出入库记录
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<StoreFormWithItemOutput> GetListStoreFormWithItemAsync(GetListStoreFormWithItemInput input)
    {
        // The count and the page use the same product, room, area and time filters. The page query
        // also returns stock data, which is mapped apart from the paged item rows.
        var totalCount = await _storeFormRepository.GetItemCountAsync(input.ProductId, input.RoomId, input.RoomAreaId, input.StoreFromOperationBeginTime, input.StoreFromOperationEndTime).ConfigureAwait(false);

        var queryResult = await _storeFormRepository.GetItemListAsync(input.ProductId, input.RoomId, input.RoomAreaId, input.StoreFromOperationBeginTime, input.StoreFromOperationEndTime, input.Sorting, input.SkipCount, input.MaxResultCount).ConfigureAwait(false);

        //库存
        var productStoreDatas = queryResult.Item1;
        //出库入库单明细
        var resultItems = queryResult.Item2;

        return new StoreFormWithItemOutput
        {
            ProductStoreDatas = ObjectMapper.Map<List<ProductStoreData>, List<ProductStoreDataDto>>(productStoreDatas),
            StoreFormWithItemDto = new PagedResultDto<StoreFormWithItemDto>(
             totalCount,
             ObjectMapper.Map<List<StoreFormWithItemModel>, List<StoreFormWithItemDto>>(resultItems)
              )
        };
    }

    /// <summary>
    /// 查询出入库单的发现记录
    /// </summary>
    /// <param name="req"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<StoreFormItemDto>> GetItemsAsync(StoreFormItemRequestDto req)
    {
        // Projects one form's items to DTOs in the database through AutoMapper's ProjectTo and
        // orders them by id so paging is stable. Count and page then run as two queries over the
        // same projection.
        var iqs = (await _storeformItemRepository.GetQueryableAsync().ConfigureAwait(false)).Where(x => x.FormId == req.FormId)
            .OrderBy(x => x.Id)
            .ProjectTo<StoreFormItemDto>(ObjectMapper.GetMapper().ConfigurationProvider);
        var _count = iqs.Count();
        var _data = iqs.PageBy(req.SkipCount, req.MaxResultCount).ToList();
        var _skuIds = _data.Select(x => x.ProductSkuId).ToList();
        var skus = await this._productSkuRepository.GetListAsync(x => _skuIds.Contains(x.Id)).ConfigureAwait(false);
        return new PagedResultDto<StoreFormItemDto>()
        {
            Items = _data,
            TotalCount = _count
        };
    }
}
