// Stand-in for Volo.Abp.Ddd.Application (not served): CrudAppService (get, paged/sorted list, create, update, delete over a repository).
using System.Linq.Dynamic.Core;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Application.Services;

public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>(IRepository<TEntity, TKey> repository)
    : ApplicationService, ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
    where TEntity : class, IEntity<TKey>
    where TEntityDto : IEntityDto<TKey>
{
    protected IRepository<TEntity, TKey> Repository { get; } = repository;
    protected IReadOnlyRepository<TEntity, TKey> ReadOnlyRepository => Repository;

    protected virtual string? GetPolicyName { get; set; }
    protected virtual string? GetListPolicyName { get; set; }
    protected virtual string? CreatePolicyName { get; set; }
    protected virtual string? UpdatePolicyName { get; set; }
    protected virtual string? DeletePolicyName { get; set; }

    public virtual async Task<TEntityDto> GetAsync(TKey id)
    {
        // Each action checks its policy name directly, whereas ABP routes these checks through
        // overridable CheckGetPolicyAsync, CheckCreatePolicyAsync and similar methods.
        await CheckPolicyAsync(GetPolicyName);
        return await MapToGetOutputDtoAsync(await GetEntityByIdAsync(id));
    }

    public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
    {
        await CheckPolicyAsync(GetListPolicyName);
        var query = await CreateFilteredQueryAsync(input);
        var totalCount = await AsyncExecuter.CountAsync(query);
        // Sorting, paging and fetching run here even when the count is 0, whereas ABP skips them
        // and returns an empty list.
        query = ApplyPaging(ApplySorting(query, input), input);
        var entities = await AsyncExecuter.ToListAsync(query);
        return new PagedResultDto<TEntityDto>(totalCount, await MapToGetListOutputDtosAsync(entities));
    }

    public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
    {
        await CheckPolicyAsync(CreatePolicyName);
        var entity = await MapToEntityAsync(input);
        TryToSetTenantId(entity);
        await Repository.InsertAsync(entity, autoSave: true);
        return await MapToGetOutputDtoAsync(entity);
    }

    public virtual async Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input)
    {
        await CheckPolicyAsync(UpdatePolicyName);
        var entity = await GetEntityByIdAsync(id);
        await MapToEntityAsync(input, entity);
        await Repository.UpdateAsync(entity, autoSave: true);
        return await MapToGetOutputDtoAsync(entity);
    }

    public virtual async Task DeleteAsync(TKey id)
    {
        await CheckPolicyAsync(DeletePolicyName);
        await DeleteByIdAsync(id);
    }

    protected virtual Task DeleteByIdAsync(TKey id) => Repository.DeleteAsync(id);

    protected virtual Task<TEntity> GetEntityByIdAsync(TKey id) => Repository.GetAsync(id);

    protected virtual Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input) => ReadOnlyRepository.GetQueryableAsync();

    protected virtual IQueryable<TEntity> ApplySorting(IQueryable<TEntity> query, TGetListInput input)
    {
        if (input is ISortedResultRequest { Sorting: { } sorting } && !string.IsNullOrWhiteSpace(sorting))
        {
            return query.OrderBy(sorting);
        }
        return input is ILimitedResultRequest ? ApplyDefaultSorting(query) : query;
    }

    protected virtual IQueryable<TEntity> ApplyDefaultSorting(IQueryable<TEntity> query)
        => typeof(IHasCreationTime).IsAssignableFrom(typeof(TEntity))
            ? query.OrderByDescending(e => ((IHasCreationTime)e).CreationTime)
            : query.OrderByDescending(e => e.Id);

    protected virtual IQueryable<TEntity> ApplyPaging(IQueryable<TEntity> query, TGetListInput input) => input switch
    {
        IPagedResultRequest paged => query.PageBy(paged),
        ILimitedResultRequest limited => query.Take(limited.MaxResultCount),
        _ => query
    };

    protected virtual Task<TEntityDto> MapToGetOutputDtoAsync(TEntity entity) => Task.FromResult(ObjectMapper.Map<TEntity, TEntityDto>(entity));

    protected virtual Task<TEntityDto> MapToGetListOutputDtoAsync(TEntity entity) => MapToGetOutputDtoAsync(entity);

    protected virtual async Task<List<TEntityDto>> MapToGetListOutputDtosAsync(List<TEntity> entities)
    {
        var dtos = new List<TEntityDto>();
        foreach (var entity in entities) dtos.Add(await MapToGetListOutputDtoAsync(entity));
        return dtos;
    }

    protected virtual Task<TEntity> MapToEntityAsync(TCreateInput createInput)
    {
        var entity = ObjectMapper.Map<TCreateInput, TEntity>(createInput);
        SetIdForGuids(entity);
        return Task.FromResult(entity);
    }

    protected virtual Task MapToEntityAsync(TUpdateInput updateInput, TEntity entity)
    {
        if (updateInput is IEntityDto<TKey> entityDto) entityDto.Id = entity.Id;
        ObjectMapper.Map(updateInput, entity);
        return Task.CompletedTask;
    }

    protected virtual void SetIdForGuids(TEntity entity)
    {
        if (entity is IEntity<Guid> entityWithGuidId && entityWithGuidId.Id == Guid.Empty)
        {
            EntityHelper.TrySetId(entityWithGuidId, () => GuidGenerator.Create(), true);
        }
    }

    /// <summary>
    /// This writes CurrentTenant.Id even when it is null, replacing any TenantId the mapping set,
    /// whereas ABP leaves the property alone when there is no current tenant.
    /// </summary>
    protected virtual void TryToSetTenantId(TEntity entity)
    {
        if (entity is IMultiTenant && typeof(TEntity).GetProperty(nameof(IMultiTenant.TenantId))?.GetSetMethod(true) != null)
        {
            typeof(TEntity).GetProperty(nameof(IMultiTenant.TenantId))!.SetValue(entity, CurrentTenant.Id);
        }
    }
}
