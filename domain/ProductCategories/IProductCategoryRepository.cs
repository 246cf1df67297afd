/*
 * Data access for the product category tree: filtered, paged and counted lists, a name lookup
 * under a parent, tree walks by code, the next free child code, and category lists joined with
 * stock totals.
 */
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.ProductCategories;

public interface IProductCategoryRepository : IRepository<ProductCategory, Guid>
{
    /// <summary>
    /// Takes the same filters as GetListAsync, without sorting or paging, so it can give the total
    /// for a paged list.
    /// </summary>
    Task<long> GetCountAsync(string? filterText = null, string? name = null, string? description = null,
        bool? isMustReturned = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// With its defaults (maxResultCount int.MaxValue, skipCount 0) every matching category is
    /// returned.
    /// </summary>
    Task<List<ProductCategory>> GetListAsync(string? filterText = null, string? name = null,
        string? description = null, bool? isMustReturned = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default);

    /// <summary>The direct children, by code.</summary>
    Task<List<ProductCategory>> GetChildrenAsync(Guid parentId, CancellationToken cancellationToken = default);

    /// <summary>The category and its ancestors.</summary>
    Task<List<ProductCategory>> GetParentListAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up a name among the categories under the given parent; null when there is no match.
    /// </summary>
    Task<ProductCategory?> FindByNameAsync(string name, Guid? parentId, CancellationToken cancellationToken = default);

    /// <summary>The code for a new child of <paramref name="parentId"/> (a top category when null).</summary>
    Task<string> GetNextChildCodeAsync(Guid? parentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Total count for GetListWithStockAsync, with its filters but no sorting or paging.
    /// </summary>
    Task<long> GetWithStockCountAsync(string? name = null, string? description = null, bool? isMustReturned = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns flat ProductCategoryWithStock rows rather than tracked entities; without paging
    /// arguments every matching row comes back.
    /// </summary>
    Task<List<ProductCategoryWithStock>> GetListWithStockAsync(string? name = null, string? description = null,
        bool? isMustReturned = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default);
}
