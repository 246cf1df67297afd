/*
 * Serves the CRUD API for 3D warehouse areas, each holding a tree of stores, groups and bins plus
 * per-object area styles. Create goes through MapToEntityAsync, which builds the whole tree in
 * memory with generated ids; UpdateAsync instead matches incoming nodes against stored rows by
 * their No and saves each level in turn. CreateInitialData builds an area from configured template
 * options; InitialStoreAsync persists it, GetInitJsonAsync only returns it as JSON, and CopyAsync
 * clones an existing area under a new number through CreateAsync.
 */
using Jalrinix.SparePartManagement.ThreeDHouse.Initial;
using Jalrizo.Shared.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Json;
using Volo.Abp.Linq;
using Volo.Abp.Uow;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

/// <summary>
/// 设置区域服务
/// </summary>
[Authorize]
public class ThreeDHouseAreaAppService : CrudAppService<ThreeDHouseArea, ThreeDHouseAreaDto, Guid, GetThreeDHouseAreasRequestDto, CreateOrUpdateThreeDHouseAreaDto, CreateOrUpdateThreeDHouseAreaDto>, IThreeDHouseAreaAppService
{
    private readonly IThreeDHouseAreaRepository _repository;
    private readonly IThreeDHouseGroupRepository _grouprepository;
    private readonly IThreeDHouseStoreRepository _storerepository;
    private readonly IThreeDHouseBinRepository _binrepository;
    private readonly IThreeDHouseAreaManager _areaManager;
    /// <summary>
    /// Resolved lazily from the service provider on first access, so these dependencies are not
    /// constructor parameters.
    /// </summary>
    protected IJsonSerializer JsonSerializer => LazyServiceProvider.LazyGetRequiredService<IJsonSerializer>();
    protected ThreeDHouseInitialOptions InitialOptions => LazyServiceProvider.LazyGetRequiredService<IOptions<ThreeDHouseInitialOptions>>().Value;
    protected IThreeDHouseAreaManager AreaManager => LazyServiceProvider.LazyGetRequiredService<IThreeDHouseAreaManager>();

    public ThreeDHouseAreaAppService(IThreeDHouseAreaRepository repository, IThreeDHouseGroupRepository grouprepository, IThreeDHouseStoreRepository storerepository, IThreeDHouseBinRepository binrepository, IThreeDHouseAreaManager areaManager)
        : base(repository)
    {
        _repository = repository;
        _grouprepository = grouprepository;
        _storerepository = storerepository;
        _binrepository = binrepository;
        _areaManager = areaManager;
    }


    /// <summary>
    /// Runs in a transactional unit of work, so the several SaveChangesAsync calls below commit or
    /// roll back together.
    /// </summary>
    [UnitOfWork(true)]
    public override async Task<ThreeDHouseAreaDto> UpdateAsync(Guid id, CreateOrUpdateThreeDHouseAreaDto input)
    {
        // Throws when no area has this id.
        var entity = await _repository.GetAsync(id);
        // New and existing children are collected here and written only after the whole input has
        // been walked.
        List<ThreeDHouseStore> newStores = new();
        List<ThreeDHouseStore> oldStores = new();
        List<ThreeDHouseGroup> newGroups = new();
        List<ThreeDHouseGroup> oldGroups = new();
        List<ThreeDHouseBin> newBins = new();
        List<ThreeDHouseBin> oldBins = new();

        // The input's scalar fields are copied onto the tracked area before its children are
        // merged.
        ObjectMapper.Map(input, entity);
        // 区域悬浮按钮
        if (!input.AreaStyles.IsNullOrEmpty())
        {
            // Styles are matched by ObjectName: a match is remapped, an unmatched one is added,
            // and stored styles absent from the input are left in place.
            await _repository.EnsureCollectionLoadedAsync(entity, x => x.AreaStyles);
            foreach (var item in input.AreaStyles)
            {
                var style = entity.AreaStyles.FirstOrDefault(x => x.ObjectName == item.ObjectName);
                if (style == null)
                {
                    style = ObjectMapper.Map<CreateOrUpdateThreeDHouseAreaStyleDto, ThreeDHouseAreaStyle>(item);
                    entity.AreaStyles.Add(style);
                }
                else
                {
                    ObjectMapper.Map(item, style);
                }
            }
        }

        if (!input.Stores.IsNullOrEmpty())
        {
            // Only stores of this area are candidates, so a No matches within the area and not
            // globally.
            var stores = await _storerepository.GetListAsync(x => x.AreaId == id);

            foreach (var store in input.Stores)
            {
                // Matching is against rows already in the database only; two input stores with the
                // same new No both end up in newStores, and stored stores missing from the input
                // are neither removed nor changed.
                var storeEntity = stores.FirstOrDefault(x => x.No == store.No);
                if (storeEntity == null)
                {
                    storeEntity = ObjectMapper.Map<CreateOrUpdateThreeDHouseStoreDto, ThreeDHouseStore>(store);
                    // Assigns the Guid now so that groups created below can carry it as StoreId
                    // before the store is saved.
                    TrySetEntity(storeEntity);
                    storeEntity.AreaId = id;
                    newStores.Add(storeEntity);
                }
                else
                {
                    storeEntity = ObjectMapper.Map(store, storeEntity);
                    oldStores.Add(storeEntity);
                }
                if (!store.Groups.IsNullOrEmpty())
                {
                    // For a store created in this call the query finds nothing, because its rows
                    // are not saved yet, so all of its groups become new.
                    var groups = await _grouprepository.GetListAsync(x => x.StoreId == storeEntity.Id);
                    foreach (var group in store.Groups)
                    {
                        var groupEntity = groups.FirstOrDefault(x => x.No == group.No);
                        if (groupEntity == null)
                        {
                            groupEntity = ObjectMapper.Map<CreateOrUpdateThreeDHouseGroupDto, ThreeDHouseGroup>(group);
                            TrySetEntity(groupEntity);
                            groupEntity.StoreId = storeEntity.Id;
                            newGroups.Add(groupEntity);
                        }
                        else
                        {
                            ObjectMapper.Map(group, groupEntity);
                            // StoreId is set again on existing groups, although the query already
                            // limited them to this store.
                            groupEntity.StoreId = storeEntity.Id;
                            oldGroups.Add(groupEntity);
                        }

                        if (!group.Bins.IsNullOrEmpty())
                        {
                            // Same lookup as for groups, scoped to this group's Id.
                            var bins = await _binrepository.GetListAsync(x => x.GroupId == groupEntity.Id);
                            foreach (var bin in group.Bins)
                            {
                                var binEntity = bins.FirstOrDefault(x => x.No == bin.No);
                                if (binEntity == null)
                                {
                                    binEntity = ObjectMapper.Map<CreateOrUpdateThreeDHouseBinDto, ThreeDHouseBin>(bin);
                                    TrySetEntity(binEntity);
                                    binEntity.GroupId = groupEntity.Id;
                                    newBins.Add(binEntity);
                                }
                                else
                                {
                                    ObjectMapper.Map(bin, binEntity);
                                    binEntity.GroupId = groupEntity.Id;
                                    oldBins.Add(binEntity);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Stores, groups and bins are saved level by level, each level after its parent, so a
        // child's foreign key refers to a row that is already written.
        await CurrentUnitOfWork.SaveChangesAsync();
        await _storerepository.InsertManyAsync(newStores);
        await _storerepository.UpdateManyAsync(oldStores);
        await CurrentUnitOfWork.SaveChangesAsync();
        await _grouprepository.InsertManyAsync(newGroups);
        await _grouprepository.UpdateManyAsync(oldGroups);
        await CurrentUnitOfWork.SaveChangesAsync();
        await _binrepository.InsertManyAsync(newBins);
        await _binrepository.UpdateManyAsync(oldBins);
        await CurrentUnitOfWork.SaveChangesAsync();
        // The area itself is updated last and returned in the single-item output shape.
        entity = await _repository.UpdateAsync(entity);
        return await MapToGetOutputDtoAsync(entity);
    }

    protected override async Task<IQueryable<ThreeDHouseArea>> CreateFilteredQueryAsync(GetThreeDHouseAreasRequestDto input)
    {
        // Includes details; when Filter is blank every area is returned, otherwise only areas
        // whose No contains it.
        return (await _repository.WithDetailsAsync())
            .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.No.Contains(input.Filter));
    }

    protected override async Task<ThreeDHouseArea> MapToEntityAsync(CreateOrUpdateThreeDHouseAreaDto createInput)
    {
        // The base mapping fills the area's own fields; styles and the nested stores below are
        // added through navigation collections.
        ThreeDHouseArea entity = await base.MapToEntityAsync(createInput);

        // 区域悬浮按钮
        if (!createInput.AreaStyles.IsNullOrEmpty())
        {
            foreach (var item in createInput.AreaStyles)
            {
                // Styles are not passed through TrySetEntity, unlike stores, groups and bins.
                var model = ObjectMapper.Map<CreateOrUpdateThreeDHouseAreaStyleDto, ThreeDHouseAreaStyle>(item);
                entity.AreaStyles.Add(model);
            }
        }

        // The base mapping leaves Stores empty; the stores, groups and bins of the input are built here.
        if (!createInput.Stores.IsNullOrEmpty())
        {
            foreach (var store in createInput.Stores)
            {
                var model = ObjectMapper.Map<CreateOrUpdateThreeDHouseStoreDto, ThreeDHouseStore>(store);
                // Each node gets its own generated id and tenant id before it is attached to its
                // parent's collection.
                TrySetEntity(model);
                entity.Stores.Add(model);
                if (!store.Groups.IsNullOrEmpty())
                {
                    foreach (var group in store.Groups)
                    {
                        var groupModel = ObjectMapper.Map<CreateOrUpdateThreeDHouseGroupDto, ThreeDHouseGroup>(group);
                        TrySetEntity(groupModel);
                        model.Groups.Add(groupModel);
                        if (!group.Bins.IsNullOrEmpty())
                        {
                            foreach (var bin in group.Bins)
                            {
                                var binModel = ObjectMapper.Map<CreateOrUpdateThreeDHouseBinDto, ThreeDHouseBin>(bin);
                                TrySetEntity(binModel);
                                groupModel.Bins.Add(binModel);
                            }
                        }
                    }
                }
            }
        }
        return entity;
    }

    /// <summary>
    /// 初始化仓库结构
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    /// <exception cref="UserFriendlyException"></exception>
    [UnitOfWork]
    public async Task<ThreeDHouseAreaDto> InitialStoreAsync(ThreeDHouseInitialStoreDto input)
    {
        // Requires template data in the options; without it nothing can be built.
        if (InitialOptions.Data == null)
        {
            throw new UserFriendlyException("没有找到初始数据！");
        }
        // A blank No is refused here, so the timestamp fallback in CreateInitialData is never used
        // by this method.
        if (string.IsNullOrWhiteSpace(input.No))
        {
            throw new UserFriendlyException("请输入区域编码");
        }
        else
        {
            // Area numbers must be unique; an existing area with this No stops the call with a
            // localized error.
            var model = await _repository.FindByNoAsync(input.No);
            if (model != null)
            {
                throw new UserFriendlyException(L["AreaNoAlreadyExists", input.No]);
            }
        }

        var data = CreateInitialData(input.No);
        // The built area, with its tree, is persisted in one insert.
        var item = await _repository.InsertAsync(data);
        return await MapToGetListOutputDtoAsync(item);
    }




    /// <summary>
    /// Builds an unsaved area from the configured template and does not touch the database.
    /// </summary>
    private ThreeDHouseArea CreateInitialData(string? areaNo)
    {
        if (string.IsNullOrWhiteSpace(areaNo))
        {
            // Fallback number from the clock: the format minus dashes, colons and spaces leaves 18
            // digits, year through ten-thousandths of a second.
            areaNo = Clock.Now.ToString("yyyy-MM-dd HH:mm:ss ffff").Replace("-", "").Replace(":", "").Replace(" ", "");
        }
        var data = ObjectMapper.Map<AreaData, ThreeDHouseArea>(InitialOptions.Data);
        // Keeps the number the template mapping produced, before areaNo replaces it, so it can be
        // passed to ReplaceNo at the end.
        var codeRelpace = data.No;//要替代的编码，主要发生在默认数据中没有编码的情况 
        data.No = areaNo;
        TryToSetTenantId(data);
        SetIdForGuids(data);
        // Template styles are merged by ObjectName into whatever the mapping already put on the
        // area: a match is remapped, otherwise it is added.
        if (InitialOptions.Data.AreaStyles != null)
        {
            foreach (var item in InitialOptions.Data.AreaStyles)
            {
                var style = data.AreaStyles.FirstOrDefault(x => x.ObjectName == item.ObjectName);
                if (style == null)
                {
                    style = ObjectMapper.Map<AreaStyleData, ThreeDHouseAreaStyle>(item);
                    data.AreaStyles.Add(style);
                }
                else
                {
                    ObjectMapper.Map(item, style);
                }
            }
        }
        if (!InitialOptions.Data.Stores.IsNullOrEmpty())
        {
            foreach (var store in InitialOptions.Data.Stores)
            {
                // Only stores not already produced by the mapping (compared by No) are added; a
                // store that is already present keeps its mapped children and its template groups
                // are not walked.
                var storeEntity = data.Stores.FirstOrDefault(x => x.No == store.No);
                if (storeEntity == null)
                {
                    storeEntity = ObjectMapper.Map<StoreData, ThreeDHouseStore>(store);
                    TrySetEntity(storeEntity);
                    data.Stores.Add(storeEntity);
                    if (!store.Groups.IsNullOrEmpty())
                    {
                        foreach (var group in store.Groups)
                        {
                            // Groups are deduplicated by No inside the new store, so a second
                            // template group with the same No, and its bins, are skipped.
                            var groupEntity = storeEntity.Groups.FirstOrDefault(x => x.No == group.No);
                            if (groupEntity == null)
                            {
                                groupEntity = ObjectMapper.Map<GroupData, ThreeDHouseGroup>(group);
                                TrySetEntity(groupEntity);
                                storeEntity.Groups.Add(groupEntity);
                                if (!group.Bins.IsNullOrEmpty())
                                {
                                    foreach (var bin in group.Bins)
                                    {
                                        // Bins here are matched by Code rather than No.
                                        var binEntity = groupEntity.Bins.FirstOrDefault(x => x.Code == bin.Code);
                                        // A bin whose Code is already in the group is skipped, not
                                        // remapped.
                                        if (binEntity == null)
                                        {
                                            binEntity = ObjectMapper.Map<BinData, ThreeDHouseBin>(bin);
                                            TrySetEntity(binEntity);
                                            groupEntity.Bins.Add(binEntity);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        // Called with the number captured before the template's No was overwritten.
        data.ReplaceNo(codeRelpace);
        return data;
    }

    /// <summary>
    /// Asks EntityHelper to give the entity a generated Guid id and the current tenant id.
    /// </summary>
    private void TrySetEntity<TEntity>(TEntity entity) where TEntity : IEntity<Guid>
    {
        EntityHelper.TrySetId(entity, () => GuidGenerator.Create());
        EntityHelper.TrySetTenantId(entity);
    }

    /// <summary>
    /// Splits a list into consecutive chunks of at most quantity items, e.g. 7 items with quantity
    /// 3 give chunks of 3, 3 and 1; a null or empty list gives no chunks.
    /// </summary>
    private List<List<T>> GroupListByQuantity<T>(List<T> list, int quantity)
    {
        var res = new List<List<T>>();
        if (list.IsNullOrEmpty())
        {
            return res;
        }
        for (int i = 0; i < list.Count(); i += quantity)
        {
            // Take is capped at the remaining count, so the last chunk holds whatever is left.
            List<T> currentGroup = list.Skip(i).Take(Math.Min(quantity, list.Count() - i)).ToList();
            res.Add(currentGroup);
        }
        return res;
    }

    /// <summary>
    /// 查找指定gis区域的区域模型
    /// </summary>
    /// <returns></returns>
    [Authorize]
    public async Task<ThreeDHouseAreaDto> FindByRoomAsync(Guid roomId)
    {
        var queryable = await _repository.WithDetailsAsync();
        // Returns the first area, with details, whose StoreRoomId is set and equals roomId.
        var model = await AsyncExecuter.FirstOrDefaultAsync(queryable.Where(x => x.StoreRoomId.HasValue && x.StoreRoomId == roomId));

        return ObjectMapper.Map<ThreeDHouseArea, ThreeDHouseAreaDto>(model);
    }

    /// <summary>
    /// 初始化数据josn并返回
    /// </summary>
    /// <returns></returns>
    public async Task<ThreeDHouseAreaDesignDto> GetInitJsonAsync(ThreeDHouseInitialStoreDto input)
    {
        if (InitialOptions.Data == null)
        {
            throw new UserFriendlyException("没有找到初始数据！");
        }
        // Builds the template area without saving it, maps it to the list DTO and turns that into
        // the design JSON DTO; a blank No leads to the timestamp number.
        return (await MapToGetListOutputDtoAsync(CreateInitialData(input.No))).ToJsonDto(JsonSerializer);
    }

    public async Task<ThreeDHouseAreaDto> CopyAsync(Guid id, CopyThreeDHouseAreaDto input)
    {
        // The target number is checked for uniqueness before the source is loaded.
        var model = await _repository.FindByNoAsync(input.No);
        if (model != null)
        {
            throw new UserFriendlyException(L["AreaNoAlreadyExists", input.No]);
        }
        // The second argument loads the source with its details, so the mapped create DTO carries
        // the full store, group and bin tree.
        model = await _repository.GetAsync(id, true);
        // The DTO's numbers are rewritten from the source No to the requested one before creation.
        var copyData = ObjectMapper.Map<ThreeDHouseArea, CreateOrUpdateThreeDHouseAreaDto>(model).ReplaceNo(model.No, input.No);
        // Going through CreateAsync sends the copy through MapToEntityAsync, which gives every
        // copied node a newly generated id.
        return await CreateAsync(copyData);
    }

    public async Task<ThreeDHouseAreaDto> SaveToRoomAsync(Guid id)
    {
       // The area manager does the room update and returns the entity, which is then mapped to the
       // single-item output.
       var entity = await AreaManager.UpdateToStoreRoomAsync(id);
        return await MapToGetOutputDtoAsync(entity);
    }
}
