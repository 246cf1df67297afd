/*
 * Reads store-check forms and the per-form product rows linked to them. Form lists and counts
 * share ApplyFilter. The list can load the full detail graph from WithDetailsAsync, which
 * FindByBatch always uses. The product methods query StoreCheckFormProduct directly through
 * GetProductQueryableAsync: ApplyProductFilter splits those rows into pending and checked, and
 * GetCanceledProductIdsAsync reads the canceled ones.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.StoreCheckForms;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.StoreChecks;

public class EfCoreStoreCheckFormRepository : EfCoreRepository<SparePartManagementDbContext, StoreCheckForm, Guid>,
    IStoreCheckFormRepository
{
    public EfCoreStoreCheckFormRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public override async Task<IQueryable<StoreCheckForm>> WithDetailsAsync()
    {
        // Items appears in three Include calls because each ThenInclude path reaches one nested
        // navigation. AsSplitQuery makes EF Core load the collections in separate SQL queries
        // instead of one join that would repeat each form row once per item, product and user
        // combination.
        return (await GetQueryableAsync())
            .Include(x => x.Plan).Include(x => x.Job).Include(x => x.Room)
            .Include(x => x.Items).ThenInclude(x => x.Product)
            .Include(x => x.Items).ThenInclude(x => x.Room)
            .Include(x => x.Items).ThenInclude(x => x.RoomArea)
            .Include(x => x.Products).Include(x => x.Users)
            .AsSplitQuery();
    }

    public virtual async Task<long> GetCountAsync(string? filterText = null, Guid? roomId = null,
        Guid? planId = null, Guid? jobId = null, Guid? userId = null, string? userName = null,
        StoreCheckFormStatus? status = null, List<Guid>? ids = null, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, roomId, planId, jobId, userId, userName,
            status, ids);
        return await query.LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<StoreCheckForm>> GetListAsync(string? filterText = null, Guid? roomId = null,
        Guid? planId = null, Guid? jobId = null, Guid? userId = null, string? userName = null,
        StoreCheckFormStatus? status = null, List<Guid>? ids = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, bool includeDetails = false,
        CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(includeDetails ? await WithDetailsAsync() : await GetQueryableAsync(), filterText,
            roomId, planId, jobId, userId, userName, status, ids);
        // The default order is newest CreationTime first, via the Dynamic LINQ string
        // "CreationTime desc". A caller's sorting string must name StoreCheckForm members.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting)
            ? nameof(StoreCheckForm.CreationTime) + " desc"
            : sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    public virtual async Task<StoreCheckForm?> FindByBatch(string batch, CancellationToken cancellationToken = default)
    {
        // Loads the full detail graph and returns the first form whose Batch equals the argument
        // exactly, or null.
        return await (await WithDetailsAsync()).FirstOrDefaultAsync(x => x.Batch == batch, cancellationToken);
    }

    public virtual async Task<int> GetProductsCountAsync(Guid formId, bool isChecked, List<Guid>? productIds = null,
        string? searchText = null, CancellationToken cancellationToken = default)
    {
        return await ApplyProductFilter(await GetProductQueryableAsync(), formId, isChecked, productIds, searchText)
            .CountAsync(cancellationToken);
    }

    public virtual async Task<List<StoreCheckFormProduct>> GetProductsAsync(Guid formId, bool isChecked,
        int maxResultCount, int skipCount = 0, List<Guid>? productIds = null, string? searchText = null,
        CancellationToken cancellationToken = default)
    {
        // Include comes after filtering and only fills Product on the returned rows; the filter
        // can reference Product without it. Ordering by Sort, then ProductId, gives PageBy a
        // stable sequence.
        return await ApplyProductFilter(await GetProductQueryableAsync(), formId, isChecked, productIds, searchText)
            .Include(x => x.Product)
            .OrderBy(x => x.Sort).ThenBy(x => x.ProductId)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync(cancellationToken);
    }

    public virtual async Task<List<Guid>> GetCanceledProductIdsAsync(Guid formId,
        CancellationToken cancellationToken = default)
    {
        // Checks only FormId and IsCanceled, not IsPending, so canceled products come back whether
        // they are pending or checked.
        return await (await GetProductQueryableAsync())
            .Where(x => x.FormId == formId && x.IsCanceled)
            .Select(x => x.ProductId)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Reaches StoreCheckFormProduct through the same DbContext as the form queries, because the
    /// base queryable of this repository serves StoreCheckForm only.
    /// </summary>
    private async Task<IQueryable<StoreCheckFormProduct>> GetProductQueryableAsync()
    {
        return (await GetDbContextAsync()).Set<StoreCheckFormProduct>();
    }

    protected virtual IQueryable<StoreCheckFormProduct> ApplyProductFilter(IQueryable<StoreCheckFormProduct> query,
        Guid formId, bool isChecked, List<Guid>? productIds, string? searchText)
    {
        // isChecked is inverted into IsPending: true selects rows with IsPending false, and false
        // selects pending rows, so one call never returns both. A null productIds skips that
        // filter, but an empty list matches nothing. searchText searches the product's name, code
        // and specification.
        return query
            .Where(x => x.FormId == formId && x.IsPending == !isChecked)
            .WhereIf(productIds != null, x => productIds!.Contains(x.ProductId))
            .WhereIf(!string.IsNullOrWhiteSpace(searchText), x => x.Product!.Name.Contains(searchText!) ||
                x.Product.ProductCode.Contains(searchText!) ||
                (x.Product.Specification != null && x.Product.Specification.Contains(searchText!)));
    }

    protected virtual IQueryable<StoreCheckForm> ApplyFilter(IQueryable<StoreCheckForm> query, string? filterText,
        Guid? roomId, Guid? planId, Guid? jobId, Guid? userId, string? userName, StoreCheckFormStatus? status,
        List<Guid>? ids)
    {
        // Null, blank or whitespace arguments add no condition. filterText searches Batch, Title
        // and Remark. userName is a substring match, while userId must match exactly. A null ids
        // means no restriction, but an empty list returns no forms.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x => x.Batch.Contains(filterText!) ||
                (x.Title != null && x.Title.Contains(filterText!)) ||
                (x.Remark != null && x.Remark.Contains(filterText!)))
            .WhereIf(roomId.HasValue, x => x.RoomId == roomId)
            .WhereIf(planId.HasValue, x => x.PlanId == planId)
            .WhereIf(jobId.HasValue, x => x.JobId == jobId)
            .WhereIf(userId.HasValue, x => x.UserId == userId)
            .WhereIf(!string.IsNullOrWhiteSpace(userName), x => x.UserName != null && x.UserName.Contains(userName!))
            .WhereIf(status.HasValue, x => x.Status == status)
            .WhereIf(ids != null, x => ids!.Contains(x.Id));
    }
}
