/*
 * Reads tags for list pages. GetListAsync and GetCountAsync share ApplyFilter, so the count
 * matches the rows being paged. The list sorts by a dynamic sort string, or by Name when the
 * string is blank, before paging.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.Tags;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.MasterData;

public class EfCoreTagRepository : EfCoreRepository<SparePartManagementDbContext, Tag, Guid>, ITagRepository
{
    public EfCoreTagRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public virtual async Task<List<Tag>> GetListAsync(string? filterText, string? name = null, int? usageCountMin = null,
        int? usageCountMax = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, usageCountMin, usageCountMax);
        // Dynamic LINQ parses the sort string against Tag members, e.g. "UsageCount desc". An
        // unknown name throws.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(Tag.Name) : sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    public virtual async Task<long> GetCountAsync(string? filterText, string? name = null, int? usageCountMin = null,
        int? usageCountMax = null, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, usageCountMin, usageCountMax);
        // Same filters as GetListAsync, unsorted and unpaged.
        return await query.LongCountAsync(cancellationToken);
    }

    protected virtual IQueryable<Tag> ApplyFilter(IQueryable<Tag> query, string? filterText, string? name,
        int? usageCountMin, int? usageCountMax)
    {
        // filterText and name both search only Name, so either narrows the same column. Usage
        // bounds are inclusive: min 2 and max 5 keep counts 2 through 5, a min above the max
        // leaves nothing, and a null bound adds no condition.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Name.Contains(filterText!))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name.Contains(name!))
            .WhereIf(usageCountMin.HasValue, e => e.UsageCount >= usageCountMin!.Value)
            .WhereIf(usageCountMax.HasValue, e => e.UsageCount <= usageCountMax!.Value);
    }
}
