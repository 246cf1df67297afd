/*
 * Reads store forms and their item lines in three shapes, each with a count and list pair built on
 * one shared query. The general search uses ApplyFilter. The product view uses ApplyProductFilter
 * and pairs each form with that product's latest snapshot. The item view uses GetItemQueryAsync,
 * which joins item lines to valid forms, and it also returns current stock totals. Every list
 * sorts by a dynamic LINQ string with its own default and pages with PageBy.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.StoreForms.Models;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.StoreForms;

public class EfCoreStoreFormRepository : EfCoreRepository<SparePartManagementDbContext, StoreForm, Guid>, IStoreFormRepository
{
    public EfCoreStoreFormRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// GetListAsync uses this when loadDetails is true, loading Items and Images with each form.
    /// </summary>
    public override async Task<IQueryable<StoreForm>> WithDetailsAsync()
    {
        return (await GetQueryableAsync()).Include(x => x.Items).Include(x => x.Images);
    }

    public virtual async Task<long> GetCountAsync(string filterText, string batch, Guid? requestFormId, IEnumerable<StoreFormType> formTypes,
        Guid? operatorId, DateTime? operationTimeMin, DateTime? operationTimeMax, Guid? roomId, Guid? organizationUnitId,
        bool? isReturned, bool? isNeedReturn, bool? isReturnedMaterial, Guid? creatorId, string assetCodes, Guid? deviceId,
        bool? isInvalid = null, CancellationToken cancellationToken = default)
    {
        // Applies the same filter as GetListAsync but without sorting or paging, giving the total
        // behind a page.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, batch, requestFormId, formTypes, operatorId, operationTimeMin,
            operationTimeMax, roomId, organizationUnitId, isReturned, isNeedReturn, isReturnedMaterial, creatorId, assetCodes, deviceId, isInvalid);
        return await query.LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<StoreForm>> GetListAsync(string filterText, string batch, Guid? requestFormId, IEnumerable<StoreFormType> formTypes,
        Guid? operatorId, DateTime? operationTimeMin, DateTime? operationTimeMax, Guid? roomId, Guid? organizationUnitId,
        bool? isReturned, bool? isNeedReturn, bool? isReturnedMaterial, Guid? creatorId, string assetCodes, Guid? deviceId,
        bool? isInvalid = null, string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, bool loadDetails = false,
        CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(loadDetails ? await WithDetailsAsync() : await GetQueryableAsync(), filterText, batch, requestFormId, formTypes,
            operatorId, operationTimeMin, operationTimeMax, roomId, organizationUnitId, isReturned, isNeedReturn, isReturnedMaterial,
            creatorId, assetCodes, deviceId, isInvalid);
        // The sort text must name StoreForm members and is parsed at run time. Blank gives the
        // newest CreationTime first.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? $"{nameof(StoreForm.CreationTime)} desc" : sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    public virtual async Task<long> GetCountByProductAsync(Guid productId, DateTime? begin, DateTime? end, Guid? roomId = null,
        bool loadDetails = false, CancellationToken cancellationToken = default)
    {
        // The filter's Items.Any test runs in the database, so no item rows are loaded for the
        // count.
        return await ApplyProductFilter(await GetQueryableAsync(), productId, begin, end, roomId).LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<StoreFormWithProductSnapshoot>> GetListByProductAsync(Guid productId, DateTime? begin, DateTime? end,
        Guid? roomId = null, bool loadDetails = false, string sorting = null, int skipCount = 0, int maxResultCount = int.MaxValue,
        CancellationToken cancellationToken = default)
    {
        // With details, each item's Product is loaded as well, alongside Images.
        var query = loadDetails
            ? (await GetQueryableAsync()).Include(x => x.Items).ThenInclude(x => x.Product).Include(x => x.Images)
            : await GetQueryableAsync();
        // The default order here is OperationTime descending, not CreationTime as in GetListAsync.
        var forms = await ApplyProductFilter(query, productId, begin, end, roomId)
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? $"{nameof(StoreForm.OperationTime)} desc" : sorting)
            .PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
        // Only the forms on this page are looked up, so the snapshot query stays bounded by
        // maxResultCount.
        var formIds = forms.Select(x => x.Id).ToList();
        // One extra query fetches every snapshot of this product for those forms, oldest first,
        // instead of one query per form.
        var snapshoots = await (await GetDbContextAsync()).Set<StoreFormProductSnapshoot>()
            .Where(x => x.ProductId == productId && formIds.Contains(x.StoreFormId))
            .OrderBy(x => x.CreationTime).ToListAsync(cancellationToken);
        // Forms keep their page order. Since snapshots are ascending by CreationTime,
        // LastOrDefault picks the newest one for each form, and a form with none gets null. For
        // example, snapshots at 09:00 and 11:00 for one form yield the 11:00 one.
        return forms.Select(x => new StoreFormWithProductSnapshoot
        {
            Form = x,
            ProductSnapshoot = snapshoots.LastOrDefault(s => s.StoreFormId == x.Id)
        }).ToList();
    }

    public virtual async Task<StoreForm> GetLastOrNullAsync(CancellationToken cancellationToken = default)
    {
        // Skips drafts and invalid forms, then returns the newest remaining by CreationTime, or
        // null if none is left.
        return await (await GetQueryableAsync()).Where(x => !x.IsDraft && !x.IsInvalid)
            .OrderByDescending(x => x.CreationTime).FirstOrDefaultAsync(cancellationToken);
    }

    public virtual async Task<long> GetItemCountAsync(Guid? productId, Guid? roomId, Guid? roomAreaId, DateTime? begin, DateTime? end,
        CancellationToken cancellationToken = default)
    {
        // Counts the same joined rows that GetItemListAsync pages.
        return await (await GetItemQueryAsync(productId, roomId, roomAreaId, begin, end)).LongCountAsync(cancellationToken);
    }

    public virtual async Task<(List<ProductStoreData>, List<StoreFormWithItemModel>)> GetItemListAsync(Guid? productId, Guid? roomId,
        Guid? roomAreaId, DateTime? begin, DateTime? end, string sorting = null, int skipCount = 0, int maxResultCount = int.MaxValue,
        CancellationToken cancellationToken = default)
    {
        // Stock totals come from ProductSku rows summed per product, room and shelf, with
        // roomAreaId matched against ShelfId. They ignore begin, end, sorting and paging, so they
        // show current stock rather than the listed page. For example, two SKUs of one product on
        // one shelf with Num 3 and 5 give one entry with Num 8.
        var stocks = await (await GetDbContextAsync()).Set<ProductSku>()
            .WhereIf(productId.HasValue, x => x.ProductId == productId)
            .WhereIf(roomId.HasValue, x => x.RoomId == roomId)
            .WhereIf(roomAreaId.HasValue, x => x.ShelfId == roomAreaId)
            .GroupBy(x => new { x.ProductId, x.RoomId, x.ShelfId })
            .Select(g => new ProductStoreData { ProductId = g.Key.ProductId, RoomId = g.Key.RoomId, ShelfId = g.Key.ShelfId, Num = g.Sum(x => x.Num) })
            .ToListAsync(cancellationToken);
        // The sort text must name StoreFormWithItemModel members. Blank means the newest
        // OperationTime first.
        var items = await (await GetItemQueryAsync(productId, roomId, roomAreaId, begin, end))
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? $"{nameof(StoreFormWithItemModel.OperationTime)} desc" : sorting)
            .PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
        return (stocks, items);
    }

    protected virtual async Task<IQueryable<StoreFormWithItemModel>> GetItemQueryAsync(Guid? productId, Guid? roomId, Guid? roomAreaId,
        DateTime? begin, DateTime? end)
    {
        var dbContext = await GetDbContextAsync();
        // This is an inner join, so items whose form is invalid or outside the time window drop
        // out. Drafts are kept and flagged through IsDraft, and roomAreaId is compared with the
        // item's ShelfId. The query is returned unexecuted so callers can count or page it.
        return from item in dbContext.Set<StoreFormItem>()
                   .WhereIf(productId.HasValue, x => x.ProductId == productId)
                   .WhereIf(roomId.HasValue, x => x.StoreRoomId == roomId)
                   .WhereIf(roomAreaId.HasValue, x => x.ShelfId == roomAreaId)
               join form in (await GetQueryableAsync())
                   .Where(x => !x.IsInvalid)
                   .WhereIf(begin.HasValue, x => x.OperationTime >= begin)
                   .WhereIf(end.HasValue, x => x.OperationTime <= end)
                   on item.FormId equals form.Id
               select new StoreFormWithItemModel
               {
                   FormId = form.Id, Title = form.Title, Batch = form.Batch, FormType = form.FormType, IsDraft = form.IsDraft,
                   OperationTime = form.OperationTime, OperatorName = form.OperatorName, ItemId = item.Id,
                   ProductId = item.ProductId, ProductSkuId = item.ProductSkuId, RoomId = item.StoreRoomId, ShelfId = item.ShelfId,
                   ProductionDate = item.ProductionDate, Num = item.Num
               };
    }

    protected virtual IQueryable<StoreForm> ApplyProductFilter(IQueryable<StoreForm> query, Guid productId, DateTime? begin, DateTime? end,
        Guid? roomId)
    {
        // Leaves drafts out. A form matches when any of its items is for the product and, if
        // roomId is given, sits in that room. OperationTime bounds include both ends.
        return query.Where(x => !x.IsDraft && x.Items.Any(i => i.ProductId == productId && (roomId == null || i.StoreRoomId == roomId)))
            .WhereIf(begin.HasValue, x => x.OperationTime >= begin)
            .WhereIf(end.HasValue, x => x.OperationTime <= end);
    }

    protected virtual IQueryable<StoreForm> ApplyFilter(IQueryable<StoreForm> query, string filterText, string batch, Guid? requestFormId,
        IEnumerable<StoreFormType> formTypes, Guid? operatorId, DateTime? operationTimeMin, DateTime? operationTimeMax, Guid? roomId,
        Guid? organizationUnitId, bool? isReturned, bool? isNeedReturn, bool? isReturnedMaterial, Guid? creatorId, string assetCodes,
        Guid? deviceId, bool? isInvalid)
    {
        // Materialized once so the sequence is enumerated a single time. Null or empty means no
        // type filter.
        var types = formTypes?.ToList();
        // Each condition applies only when its argument is set. roomId and assetCodes match a form
        // when any of its items fits, with assetCodes matched as a substring of the item's
        // AssetCodes.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x => x.Title.Contains(filterText) || x.Batch.Contains(filterText)
                || x.OperatorName.Contains(filterText) || x.Remark.Contains(filterText))
            .WhereIf(!string.IsNullOrWhiteSpace(batch), x => x.Batch.Contains(batch))
            .WhereIf(requestFormId.HasValue, x => x.RequestFormId == requestFormId)
            .WhereIf(types != null && types.Count > 0, x => types.Contains(x.FormType))
            .WhereIf(operatorId.HasValue, x => x.OperatorId == operatorId)
            .WhereIf(operationTimeMin.HasValue, x => x.OperationTime >= operationTimeMin)
            .WhereIf(operationTimeMax.HasValue, x => x.OperationTime <= operationTimeMax)
            .WhereIf(roomId.HasValue, x => x.Items.Any(i => i.StoreRoomId == roomId))
            .WhereIf(organizationUnitId.HasValue, x => x.OrganizationUnitId == organizationUnitId)
            .WhereIf(isReturned.HasValue, x => x.IsReturned == isReturned)
            .WhereIf(isNeedReturn.HasValue, x => x.IsNeedReturn == isNeedReturn)
            .WhereIf(isReturnedMaterial.HasValue, x => x.IsReturnedMaterial == isReturnedMaterial)
            .WhereIf(creatorId.HasValue, x => x.CreatorId == creatorId)
            .WhereIf(!string.IsNullOrWhiteSpace(assetCodes), x => x.Items.Any(i => i.AssetCodes.Contains(assetCodes)))
            .WhereIf(deviceId.HasValue, x => x.DeviceId == deviceId)
            .WhereIf(isInvalid.HasValue, x => x.IsInvalid == isInvalid);
    }
}
