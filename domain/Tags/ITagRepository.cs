/*
 * Query contract for tags: a filtered, sorted and paged list, plus a count with the same filters.
 * usageCountMin and usageCountMax give an optional range on UsageCount.
 */
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.Tags;

public interface ITagRepository : IRepository<Tag, Guid>
{
    Task<List<Tag>> GetListAsync(
        string? filterText,
        string? name = null,
        int? usageCountMin = null,
        int? usageCountMax = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    Task<long> GetCountAsync(
        string? filterText,
        string? name = null,
        int? usageCountMin = null,
        int? usageCountMax = null,
        CancellationToken cancellationToken = default);
}
