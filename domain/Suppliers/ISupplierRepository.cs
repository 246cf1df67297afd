/*
 * Query contract for suppliers on top of the generic repository. It offers a filtered, sorted and
 * paged list, a count over the same filters, an untracked lookup by id and a lookup by supplier
 * name.
 */
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.Suppliers;

public interface ISupplierRepository : IRepository<Supplier, Guid>
{
    /// <summary>
    /// The filter parameters match GetCountAsync, so a page and its total come from the same
    /// arguments. With the default maxResultCount and skipCount, the caller asks for the whole
    /// filtered list.
    /// </summary>
    Task<List<Supplier>> GetListAsync(
        string? filterText,
        string? supplierName = null,
        string? supplierCode = null,
        string? supplierAddress = null,
        string? contacts = null,
        string? tel = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    Task<long> GetCountAsync(
        string? filterText,
        string? supplierName = null,
        string? supplierCode = null,
        string? supplierAddress = null,
        string? contacts = null,
        string? tel = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The supplier of the id, not tracked by the unit of work, or null.
    /// </summary>
    Task<Supplier?> FindNoTrackingAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// SupplierManager.CreareIfNotContainesAsync treats null as "no supplier has this name" and
    /// then creates one.
    /// </summary>
    Task<Supplier?> FindByNameAsync(string supplierName, CancellationToken cancellationToken = default);
}
