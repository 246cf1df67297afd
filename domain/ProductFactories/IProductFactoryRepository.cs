/*
 * Queries over manufacturers: filtered and paged lists with a matching count, an untracked lookup
 * by id, and a lookup by name that ProductFactoryManager uses to reuse an existing factory.
 */
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.ProductFactories;

public interface IProductFactoryRepository : IRepository<ProductFactory, Guid>
{
    /// <summary>
    /// Unlike the column filters, filterText has no default, so every caller passes it, possibly as
    /// null.
    /// </summary>
    Task<List<ProductFactory>> GetListAsync(
        string? filterText,
        string? factoryName = null,
        string? factoryCode = null,
        string? address = null,
        string? contacts = null,
        string? tel = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uses the same filters as GetListAsync, without sorting or paging, for the total behind a
    /// page.
    /// </summary>
    Task<long> GetCountAsync(
        string? filterText,
        string? factoryName = null,
        string? factoryCode = null,
        string? address = null,
        string? contacts = null,
        string? tel = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The factory of the id, not tracked by the unit of work, or null.
    /// </summary>
    Task<ProductFactory?> FindNoTrackingAsync(Guid id, CancellationToken cancellationToken = default);

    Task<ProductFactory?> FindByNameAsync(string factoryName, CancellationToken cancellationToken = default);
}
