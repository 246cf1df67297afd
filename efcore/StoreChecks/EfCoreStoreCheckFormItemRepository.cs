/*
 * Reads the items of one store-check form, each linking a product to a room and a room area.
 * ApplyFilter always scopes both the count and the list to a formId. The list also loads the
 * Product, Room and RoomArea navigations, then sorts and pages.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.StoreCheckForms;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.StoreChecks;

public class EfCoreStoreCheckFormItemRepository
    : EfCoreRepository<SparePartManagementDbContext, StoreCheckFormItem, Guid>, IStoreCheckFormItemRepository
{
    public EfCoreStoreCheckFormItemRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public override async Task<IQueryable<StoreCheckFormItem>> WithDetailsAsync()
    {
        return (await GetQueryableAsync()).Include(x => x.Product).Include(x => x.Room).Include(x => x.RoomArea);
    }

    public virtual async Task<long> GetCountAsync(Guid formId, string? filterText = null, bool? isChecked = null,
        CancellationToken cancellationToken = default)
    {
        // Uses the plain query. The Product filter in ApplyFilter still works, because EF Core
        // turns navigation access inside Where into a join without needing Include.
        return await ApplyFilter(await GetQueryableAsync(), formId, filterText, isChecked)
            .LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<StoreCheckFormItem>> GetListAsync(Guid formId, string? filterText = null,
        bool? isChecked = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await WithDetailsAsync(), formId, filterText, isChecked);
        // The default order is Sort, then Id. The Id tiebreak keeps pages stable when items share
        // a Sort value.
        query = string.IsNullOrWhiteSpace(sorting)
            ? query.OrderBy(x => x.Sort).ThenBy(x => x.Id)
            : query.OrderBy(sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    protected virtual IQueryable<StoreCheckFormItem> ApplyFilter(IQueryable<StoreCheckFormItem> query, Guid formId,
        string? filterText, bool? isChecked)
    {
        // An item counts as checked once NewNum has a value. isChecked true keeps items with
        // NewNum set, false keeps those without it, and null keeps both. filterText searches the
        // product's name, code and specification.
        return query
            .Where(x => x.FormId == formId)
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x => x.Product!.Name.Contains(filterText!) ||
                x.Product.ProductCode.Contains(filterText!) ||
                (x.Product.Specification != null && x.Product.Specification.Contains(filterText!)))
            .WhereIf(isChecked == true, x => x.NewNum != null)
            .WhereIf(isChecked == false, x => x.NewNum == null);
    }
}
