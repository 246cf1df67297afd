// Stand-in for Volo.Abp.Ddd.Application.Contracts (not served): DTO bases, list/paged results and requests, IApplicationService.
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Auditing;

namespace Volo.Abp.Application.Dtos
{
    public interface IEntityDto { }
    public interface IEntityDto<TKey> : IEntityDto { TKey Id { get; set; } }

    [Serializable]
    public abstract class EntityDto : IEntityDto { }

    /// <summary>
    /// ABP's EntityDto types override ToString to print the DTO type name and Id, which these
    /// classes do not.
    /// </summary>
    [Serializable]
    public abstract class EntityDto<TKey> : EntityDto, IEntityDto<TKey>
    {
        public TKey Id { get; set; } = default!;
    }

    [Serializable]
    public abstract class CreationAuditedEntityDto<TKey> : EntityDto<TKey>, ICreationAuditedObject
    {
        public DateTime CreationTime { get; set; }
        public Guid? CreatorId { get; set; }
    }

    [Serializable]
    public abstract class AuditedEntityDto<TKey> : CreationAuditedEntityDto<TKey>, IAuditedObject
    {
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }
    }

    [Serializable]
    public abstract class FullAuditedEntityDto<TKey> : AuditedEntityDto<TKey>, IFullAuditedObject
    {
        public bool IsDeleted { get; set; }
        public Guid? DeleterId { get; set; }
        public DateTime? DeletionTime { get; set; }
    }

    [Serializable]
    public class ListResultDto<T>
    {
        private IReadOnlyList<T>? _items;

        public IReadOnlyList<T> Items
        {
            get => _items ??= new List<T>();
            set => _items = value;
        }

        public ListResultDto() { }
        public ListResultDto(IReadOnlyList<T> items) { Items = items; }
    }

    [Serializable]
    public class PagedResultDto<T> : ListResultDto<T>
    {
        public long TotalCount { get; set; }

        public PagedResultDto() { }
        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items) { TotalCount = totalCount; }
    }

    public interface ILimitedResultRequest { int MaxResultCount { get; set; } }
    public interface IPagedResultRequest : ILimitedResultRequest { int SkipCount { get; set; } }
    public interface ISortedResultRequest { string? Sorting { get; set; } }
    public interface IPagedAndSortedResultRequest : IPagedResultRequest, ISortedResultRequest { }

    [Serializable]
    public class LimitedResultRequestDto : ILimitedResultRequest, IValidatableObject
    {
        public static int DefaultMaxResultCount { get; set; } = 10;
        public static int MaxMaxResultCount { get; set; } = 1000;

        [Range(1, int.MaxValue)]
        public virtual int MaxResultCount { get; set; } = DefaultMaxResultCount;

        public virtual IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (MaxResultCount > MaxMaxResultCount)
            {
                // The message here is fixed English text, whereas ABP builds it from its
                // localization resource.
                yield return new ValidationResult($"{nameof(MaxResultCount)} can not be more than {MaxMaxResultCount}!", [nameof(MaxResultCount)]);
            }
        }
    }

    [Serializable]
    public class PagedResultRequestDto : LimitedResultRequestDto, IPagedResultRequest
    {
        [Range(0, int.MaxValue)]
        public virtual int SkipCount { get; set; }
    }

    [Serializable]
    public class PagedAndSortedResultRequestDto : PagedResultRequestDto, IPagedAndSortedResultRequest
    {
        public virtual string? Sorting { get; set; }
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService { }

    public interface IReadOnlyAppService<TGetOutputDto, TGetListOutputDto, in TKey, in TGetListInput> : IApplicationService
    {
        Task<TGetOutputDto> GetAsync(TKey id);
        Task<PagedResultDto<TGetListOutputDto>> GetListAsync(TGetListInput input);
    }

    public interface ICreateAppService<TGetOutputDto, in TCreateInput> : IApplicationService { Task<TGetOutputDto> CreateAsync(TCreateInput input); }
    public interface IUpdateAppService<TGetOutputDto, in TKey, in TUpdateInput> : IApplicationService { Task<TGetOutputDto> UpdateAsync(TKey id, TUpdateInput input); }
    public interface IDeleteAppService<in TKey> : IApplicationService { Task DeleteAsync(TKey id); }

    public interface ICrudAppService<TGetOutputDto, TGetListOutputDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput>
        : IReadOnlyAppService<TGetOutputDto, TGetListOutputDto, TKey, TGetListInput>, ICreateAppService<TGetOutputDto, TCreateInput>,
          IUpdateAppService<TGetOutputDto, TKey, TUpdateInput>, IDeleteAppService<TKey> { }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput>
        : ICrudAppService<TEntityDto, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput> { }
}

namespace System.Linq
{
    public static class AbpPagingQueryableExtensions
    {
        public static IQueryable<T> PageBy<T>(this IQueryable<T> query, IPagedResultRequest pagedResultRequest)
            => query.PageBy(pagedResultRequest.SkipCount, pagedResultRequest.MaxResultCount);
    }
}
