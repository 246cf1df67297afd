/*
 * Reads suppliers for list pages and single lookups. GetListAsync and GetCountAsync both run their
 * arguments through ApplyFilter, so the total counts exactly the rows being paged. The list is
 * ordered by a dynamic sort string, or by supplier name when none is given, then paged. Two
 * finders return one supplier, untracked by id or tracked by exact name.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.Suppliers;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.MasterData;

public class EfCoreSupplierRepository : EfCoreRepository<SparePartManagementDbContext, Supplier, Guid>, ISupplierRepository
{
    public EfCoreSupplierRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public virtual async Task<List<Supplier>> GetListAsync(string? filterText, string? supplierName = null, string? supplierCode = null,
        string? supplierAddress = null, string? contacts = null, string? tel = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, supplierName, supplierCode, supplierAddress, contacts, tel);
        // System.Linq.Dynamic.Core parses the sort string against Supplier members, e.g.
        // "SupplierCode desc", and an unknown member name throws. A blank string sorts by
        // SupplierName.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(Supplier.SupplierName) : sorting);
        // Paging runs after sorting so page boundaries are defined. With the defaults (skip 0,
        // take int.MaxValue) every match is returned.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Mirrors GetListAsync's filters with no sorting or paging. Keep both signatures in step when
    /// adding a filter, or the total will not match the pages.
    /// </summary>
    public virtual async Task<long> GetCountAsync(string? filterText, string? supplierName = null, string? supplierCode = null,
        string? supplierAddress = null, string? contacts = null, string? tel = null, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, supplierName, supplierCode, supplierAddress, contacts, tel);
        return await query.LongCountAsync(cancellationToken);
    }

    public virtual async Task<Supplier?> FindNoTrackingAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The supplier comes back detached from the context, so edits to it are not saved with the
        // unit of work.
        return await (await GetQueryableAsync()).AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public virtual async Task<Supplier?> FindByNameAsync(string supplierName, CancellationToken cancellationToken = default)
    {
        // Matches the whole name exactly, unlike the partial filters, and returns a tracked
        // entity.
        return await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.SupplierName == supplierName, cancellationToken);
    }

    /// <summary>
    /// A filter is added only for a non-blank argument; null, empty and whitespace add nothing, and
    /// all added filters must hold together. Example: filterText "steel" plus contacts "Li" keeps
    /// suppliers with "steel" in any of five columns and "Li" in Contacts.
    /// </summary>
    protected virtual IQueryable<Supplier> ApplyFilter(IQueryable<Supplier> query, string? filterText, string? supplierName,
        string? supplierCode, string? supplierAddress, string? contacts, string? tel)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.SupplierName.Contains(filterText!)
                || e.SupplierCode!.Contains(filterText!) || e.SupplierAddress!.Contains(filterText!)
                || e.Contacts!.Contains(filterText!) || e.Tel!.Contains(filterText!))
            .WhereIf(!string.IsNullOrWhiteSpace(supplierName), e => e.SupplierName.Contains(supplierName!))
            .WhereIf(!string.IsNullOrWhiteSpace(supplierCode), e => e.SupplierCode!.Contains(supplierCode!))
            .WhereIf(!string.IsNullOrWhiteSpace(supplierAddress), e => e.SupplierAddress!.Contains(supplierAddress!))
            .WhereIf(!string.IsNullOrWhiteSpace(contacts), e => e.Contacts!.Contains(contacts!))
            .WhereIf(!string.IsNullOrWhiteSpace(tel), e => e.Tel!.Contains(tel!));
    }
}
