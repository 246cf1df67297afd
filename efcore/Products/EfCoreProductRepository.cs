/*
 * Serves product queries for list, stock and store-form views. Most list methods have a count twin
 * calling GetFilteredQueryAsync with the same filters, so totals match pages. The list then orders
 * with Sort, pages, and fills the page with batched lookups: FillNavigationPropertiesAsync for
 * supplier, factory and category, GetSkusAsync for stock rows, and GetInOutCountsAsync for
 * movement totals. Room, location and expiry conditions are checked through ProductSku rows, where
 * the location is ShelfId, and per-room stock rows are summed from SKUs and completed by
 * FillStocksAsync.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.Products.Models;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.ProductStocks;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Suppliers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.Products;

public class EfCoreProductRepository : EfCoreRepository<SparePartManagementDbContext, Product, Guid>, IProductRepository
{
    public EfCoreProductRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public override async Task<IQueryable<Product>> WithDetailsAsync()
    {
        // Eager-loads QrCodes. FindByCodeAsync, FindByQrCodeAsync and GetListByIdsAsync read
        // through this, so their products come with QR codes.
        return (await GetQueryableAsync()).Include(x => x.QrCodes);
    }

    public virtual async Task<Product?> FindByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        return await (await WithDetailsAsync()).FirstOrDefaultAsync(x => x.ProductCode == code, cancellationToken);
    }

    public virtual async Task<Product?> FindByQrCodeAsync(string qrCode, CancellationToken cancellationToken = default)
    {
        // A product matches when any of its QR codes equals the given one exactly.
        return await (await WithDetailsAsync()).FirstOrDefaultAsync(x => x.QrCodes.Any(q => q.QrCode == qrCode), cancellationToken);
    }

    public virtual async Task<Product?> FindByIdAndNoTracking(Guid id, CancellationToken cancellationToken = default)
    {
        // Returns the product untracked and without QrCodes, so changes to the result are not
        // saved.
        return await (await GetQueryableAsync()).AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public virtual async Task<List<Product>> GetListByIdsAsync(List<Guid> ids, CancellationToken cancellationToken = default)
    {
        // ids becomes an IN list in SQL, and an empty list returns no products.
        return await (await WithDetailsAsync()).Where(x => ids.Contains(x.Id)).ToListAsync(cancellationToken);
    }

    public virtual async Task<List<Product>> GetChildrenAsync(Guid parentId, CancellationToken cancellationToken = default)
    {
        // Returns direct children only, ordered by ProductCode.
        return await (await GetQueryableAsync()).Where(x => x.ParentId == parentId).OrderBy(x => x.ProductCode).ToListAsync(cancellationToken);
    }

    public virtual async Task<int> GetCountInRoomAsync(Guid roomId, CancellationToken cancellationToken = default)
    {
        return await (await GetInRoomQueryAsync(roomId)).CountAsync(cancellationToken);
    }

    public virtual async Task<List<Product>> GetListInRoomAsync(Guid roomId, string? sorting, int maxResultCount, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        // Shares GetInRoomQueryAsync with the count so pages and total agree. Sort treats a blank
        // sort string as ProductCode.
        return await Sort(await GetInRoomQueryAsync(roomId), sorting).PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Products with stock in the room.
    /// </summary>
    protected virtual async Task<IQueryable<Product>> GetInRoomQueryAsync(Guid roomId)
    {
        var skus = (await GetDbContextAsync()).Set<ProductSku>();
        // Any becomes EXISTS, so a product with several stocked SKUs in the room still appears
        // once. SKUs with Num 0 or below do not count.
        return (await GetQueryableAsync()).Where(x => skus.Any(s => s.ProductId == x.Id && s.RoomId == roomId && s.Num > 0));
    }

    public virtual async Task<List<ProductStockWithRoom>> GetProductStockInRoomsAsync(Guid productId, List<Guid>? roomIds, CancellationToken cancellationToken = default)
    {
        var dbContext = await GetDbContextAsync();
        // Sums Num per room over every SKU of the product, including zero rows, and a null or
        // empty roomIds keeps all rooms. Example: SKUs holding 3 and 4 in room R give one row for
        // R with Num 7.
        var stocks = await dbContext.Set<ProductSku>()
            .Where(x => x.ProductId == productId)
            .WhereIf(roomIds != null && roomIds.Count > 0, x => roomIds!.Contains(x.RoomId))
            .GroupBy(x => x.RoomId)
            .Select(g => new ProductStockWithRoom { ProductId = productId, RoomId = g.Key, Num = g.Sum(x => x.Num) })
            .ToListAsync(cancellationToken);
        // Attaches the product and room entities to each row.
        return await FillStocksAsync(stocks, cancellationToken);
    }

    public virtual async Task<List<ProductStockWithRoom>> GetChildrenProductStockInRoomAreaAsync(Guid parentProductId, Guid? roomAreaId, CancellationToken cancellationToken = default)
    {
        var dbContext = await GetDbContextAsync();
        // Not executed here: the child ids become a subquery inside the SKU query.
        var children = (await GetQueryableAsync()).Where(x => x.ParentId == parentProductId).Select(x => x.Id);
        // The location argument is matched against ShelfId. Rows are grouped per child, room and
        // location, so a child stocked in two locations of one room yields two rows.
        var stocks = await dbContext.Set<ProductSku>()
            .Where(x => children.Contains(x.ProductId))
            .WhereIf(roomAreaId.HasValue, x => x.ShelfId == roomAreaId)
            .GroupBy(x => new { x.ProductId, x.RoomId, x.ShelfId })
            .Select(g => new ProductStockWithRoom { ProductId = g.Key.ProductId, RoomId = g.Key.RoomId, RoomAreaId = g.Key.ShelfId, Num = g.Sum(x => x.Num) })
            .ToListAsync(cancellationToken);
        return await FillStocksAsync(stocks, cancellationToken);
    }

    protected virtual async Task<List<ProductStockWithRoom>> FillStocksAsync(List<ProductStockWithRoom> stocks, CancellationToken cancellationToken)
    {
        var dbContext = await GetDbContextAsync();
        // One lookup each for products and rooms, keyed by distinct ids, serves all rows whatever
        // their number.
        var productIds = stocks.Select(x => x.ProductId).Distinct().ToList();
        var roomIds = stocks.Select(x => x.RoomId).Distinct().ToList();
        var products = await (await GetQueryableAsync()).Where(x => productIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        var rooms = await dbContext.Set<StoreRoom>().Where(x => roomIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        foreach (var stock in stocks)
        {
            // Product may be null here when its row is not found, and such rows are dropped below.
            // A missing room only leaves Room null and keeps the row.
            stock.Product = products.GetValueOrDefault(stock.ProductId)!;
            stock.Room = rooms.GetValueOrDefault(stock.RoomId);
        }
        return stocks.Where(x => x.Product != null).ToList();
    }

    public virtual async Task<ProductWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // GetAsync throws when no product has this id. Details are not loaded, so QrCodes are not
        // read.
        var product = await GetAsync(id, includeDetails: false, cancellationToken: cancellationToken);
        // The single item goes through the batch filler, which returns the same list, so index 0
        // is the product asked for.
        return (await FillNavigationPropertiesAsync(new List<ProductWithNavigationProperties> { new() { Product = product } }, cancellationToken))[0];
    }

    public virtual async Task<List<Product>> GetListAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        string? sorting, int maxResultCount, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        // Room, location and expiry filters keep their null defaults, so only ignoreEmptyStock can
        // bring SKUs into the filter.
        var query = await GetFilteredQueryAsync(filterText, name, specification, singleLimitMin, singleLimitMax, warrantyMin, warrantyMax, warrantyType,
            isMustReturned, isSupportScanning, productCode, supplierId, productCategoryId, productFactoryId, ids, ignoreEmptyStock);
        return await Sort(query, sorting).PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    public virtual async Task<long> GetCountWithNavigationPropertiesAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        Guid? roomId, Guid? roomAreaId, bool? isExpired, bool? isCloseExpired, CancellationToken cancellationToken = default)
    {
        // Passes the same filters as GetListWithNavigationPropertiesAsync, expiry included, so the
        // total matches its pages.
        var query = await GetFilteredQueryAsync(filterText, name, specification, singleLimitMin, singleLimitMax, warrantyMin, warrantyMax, warrantyType,
            isMustReturned, isSupportScanning, productCode, supplierId, productCategoryId, productFactoryId, ids, ignoreEmptyStock, roomId, roomAreaId, isExpired, isCloseExpired);
        return await query.LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<ProductWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        Guid? roomId, Guid? roomAreaId, bool? isExpired, bool? isCloseExpired,
        string? sorting, int maxResultCount, int skipCount, CancellationToken cancellationToken = default)
    {
        var query = await GetFilteredQueryAsync(filterText, name, specification, singleLimitMin, singleLimitMax, warrantyMin, warrantyMax, warrantyType,
            isMustReturned, isSupportScanning, productCode, supplierId, productCategoryId, productFactoryId, ids, ignoreEmptyStock, roomId, roomAreaId, isExpired, isCloseExpired);
        var products = await Sort(query, sorting).PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
        // Supplier, factory and category are loaded for the whole page in at most three extra
        // queries.
        return await FillNavigationPropertiesAsync(products.Select(x => new ProductWithNavigationProperties { Product = x }).ToList(), cancellationToken);
    }

    public virtual async Task<long> GetCountWithDetailsAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        bool includeStocks, Guid? roomId, Guid? roomAreaId, bool includeStoreFromCount, DateTime? storeFromOperationBeginTime, DateTime? storeFromOperationEndTime,
        CancellationToken cancellationToken = default)
    {
        // Only the filters and the room / location reach the query, exactly as
        // GetListWithDetailsAsync passes them, so the total matches its pages. The include flags
        // and time range shape only the list's extra data.
        var query = await GetFilteredQueryAsync(filterText, name, specification, singleLimitMin, singleLimitMax, warrantyMin, warrantyMax, warrantyType,
            isMustReturned, isSupportScanning, productCode, supplierId, productCategoryId, productFactoryId, ids, ignoreEmptyStock, roomId, roomAreaId);
        return await query.LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<ProductWithDetails>> GetListWithDetailsAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        bool includeStocks, Guid? roomId, Guid? roomAreaId, bool includeStoreFromCount, DateTime? storeFromOperationBeginTime, DateTime? storeFromOperationEndTime,
        string? sorting, int maxResultCount, int skipCount, CancellationToken cancellationToken = default)
    {
        var query = await GetFilteredQueryAsync(filterText, name, specification, singleLimitMin, singleLimitMax, warrantyMin, warrantyMax, warrantyType,
            isMustReturned, isSupportScanning, productCode, supplierId, productCategoryId, productFactoryId, ids, ignoreEmptyStock, roomId, roomAreaId);
        var products = await Sort(query, sorting).PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
        var result = await FillNavigationPropertiesAsync(products.Select(x => new ProductWithDetails { Product = x }).ToList(), cancellationToken);
        // Extra data is loaded for this page's products only.
        var productIds = products.Select(x => x.Id).ToList();
        if (includeStocks)
        {
            // SKUs are narrowed to the room / location asked for. Stock is the product's
            // ProductStock row with no room filter, or null when there is none.
            var skus = await GetSkusAsync(productIds, roomId, roomAreaId, cancellationToken);
            var stocks = await (await GetDbContextAsync()).Set<ProductStock>().Where(x => productIds.Contains(x.ProductId)).ToListAsync(cancellationToken);
            foreach (var item in result)
            {
                item.Skus = skus.Where(x => x.ProductId == item.Product.Id).ToList();
                item.Stock = stocks.FirstOrDefault(x => x.ProductId == item.Product.Id);
            }
        }
        if (includeStoreFromCount)
        {
            var counts = await GetInOutCountsAsync(productIds, storeFromOperationBeginTime, storeFromOperationEndTime, roomId, roomAreaId, cancellationToken);
            foreach (var item in result)
            {
                // A product with no store movements is absent from counts, so the default tuple
                // gives In and Out of 0.
                var count = counts.GetValueOrDefault(item.Product.Id);
                item.InStoreCount = count.In;
                item.OutStoreCount = count.Out;
            }
        }
        return result;
    }

    public virtual async Task<long> GetCountWithSkuAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        Guid? roomId, Guid? roomAreaId, CancellationToken cancellationToken = default)
    {
        // Same filters and room / location as GetListWithSkuAsync.
        var query = await GetFilteredQueryAsync(filterText, name, specification, singleLimitMin, singleLimitMax, warrantyMin, warrantyMax, warrantyType,
            isMustReturned, isSupportScanning, productCode, supplierId, productCategoryId, productFactoryId, ids, ignoreEmptyStock, roomId, roomAreaId);
        return await query.LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<ProductWithSkuModel>> GetListWithSkuAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        Guid? roomId, Guid? roomAreaId, string? sorting, int maxResultCount, int skipCount, CancellationToken cancellationToken = default)
    {
        var query = await GetFilteredQueryAsync(filterText, name, specification, singleLimitMin, singleLimitMax, warrantyMin, warrantyMax, warrantyType,
            isMustReturned, isSupportScanning, productCode, supplierId, productCategoryId, productFactoryId, ids, ignoreEmptyStock, roomId, roomAreaId);
        var products = await Sort(query, sorting).PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
        // One query loads the SKUs, with room and location, for the whole page, and they are then
        // split per product in memory.
        var skus = await GetSkusAsync(products.Select(x => x.Id).ToList(), roomId, roomAreaId, cancellationToken);
        // A product with no matching SKU gets an empty list.
        return products.Select(x => new ProductWithSkuModel { Product = x, Skus = skus.Where(s => s.ProductId == x.Id).ToList() }).ToList();
    }

    public virtual async Task<long> GetCountWithFormsAsync(
        DateTime? begin, DateTime? end, Guid? roomId, Guid? roomAreaId,
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        CancellationToken cancellationToken = default)
    {
        // begin and end do not narrow which products are counted. That matches
        // GetListWithFormsAsync, where they only bound the in/out totals.
        var query = await GetFilteredQueryAsync(filterText, name, specification, singleLimitMin, singleLimitMax, warrantyMin, warrantyMax, warrantyType,
            isMustReturned, isSupportScanning, productCode, supplierId, productCategoryId, productFactoryId, ids, ignoreEmptyStock, roomId, roomAreaId);
        return await query.LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<ProductWithForms>> GetListWithFormsAsync(
        DateTime? begin, DateTime? end, Guid? roomId, Guid? roomAreaId,
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        bool withDetails, string? sorting, int skipCount, int maxResultCount, CancellationToken cancellationToken = default)
    {
        var query = await GetFilteredQueryAsync(filterText, name, specification, singleLimitMin, singleLimitMax, warrantyMin, warrantyMax, warrantyType,
            isMustReturned, isSupportScanning, productCode, supplierId, productCategoryId, productFactoryId, ids, ignoreEmptyStock, roomId, roomAreaId);
        var products = await Sort(query, sorting).PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
        var productIds = products.Select(x => x.Id).ToList();
        // In/out totals cover begin to end for the page, limited to the same room / location.
        var counts = await GetInOutCountsAsync(productIds, begin, end, roomId, roomAreaId, cancellationToken);
        // The stock of the room / location asked for, else of all rooms.
        var nums = await (await GetSkuQueryAsync(productIds, roomId, roomAreaId))
            .GroupBy(x => x.ProductId)
            .Select(g => new { ProductId = g.Key, Num = g.Sum(x => x.Num) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Num, cancellationToken);
        // Without withDetails, ProductFactory and ProductCategory stay null and the related-row
        // lookups are skipped.
        var navigations = withDetails
            ? await FillNavigationPropertiesAsync(products.Select(x => new ProductWithNavigationProperties { Product = x }).ToList(), cancellationToken)
            : products.Select(x => new ProductWithNavigationProperties { Product = x }).ToList();
        return navigations.Select(x =>
        {
            // A ProductStock is built in memory only to carry the summed quantity and is not added
            // to the DbContext here. Products with no SKUs get 0 from GetValueOrDefault.
            var stock = new ProductStock(x.Product.Id, x.Product.Id, x.Product.TenantId);
            stock.ChangeQuantity(nums.GetValueOrDefault(x.Product.Id));
            var count = counts.GetValueOrDefault(x.Product.Id);
            return new ProductWithForms
            {
                Product = x.Product,
                ProductFactory = x.ProductFactory,
                ProductCategory = x.ProductCategory,
                Stock = stock,
                InStoreCount = count.In,
                OutStoreCount = count.Out
            };
        }).ToList();
    }

    protected virtual async Task<IQueryable<ProductSku>> GetSkuQueryAsync(List<Guid> productIds, Guid? roomId, Guid? roomAreaId)
    {
        // Returns an unexecuted query that callers extend, and an empty productIds list yields no
        // SKUs.
        return (await GetDbContextAsync()).Set<ProductSku>()
            .Where(x => productIds.Contains(x.ProductId))
            .WhereIf(roomId.HasValue, x => x.RoomId == roomId)
            .WhereIf(roomAreaId.HasValue, x => x.ShelfId == roomAreaId);
    }

    protected virtual async Task<List<ProductSku>> GetSkusAsync(List<Guid> productIds, Guid? roomId, Guid? roomAreaId, CancellationToken cancellationToken)
    {
        // Room and location are included, and SKUs are ordered by room, location and then
        // production date, so each product's list comes grouped by place.
        return await (await GetSkuQueryAsync(productIds, roomId, roomAreaId))
            .Include(x => x.Room).Include(x => x.RoomArea)
            .OrderBy(x => x.RoomId).ThenBy(x => x.ShelfId).ThenBy(x => x.ProductionDate)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// In / out totals by product from the SKU changes of store forms (stock checks left out) in the time range.
    /// </summary>
    protected virtual async Task<Dictionary<Guid, (decimal In, decimal Out)>> GetInOutCountsAsync(List<Guid> productIds, DateTime? begin, DateTime? end,
        Guid? roomId, Guid? roomAreaId, CancellationToken cancellationToken)
    {
        var dbContext = await GetDbContextAsync();
        // This unexecuted SKU query is used below as a subquery that limits snapshots to these
        // products' SKUs in the room / location.
        var skus = await GetSkuQueryAsync(productIds, roomId, roomAreaId);
        // Each snapshot's change is AfterNum minus BeforeNum: positive changes add to In, and
        // negative ones add their size to Out. Example: snapshots from 10 to 15 and from 15 to 12
        // give In 5 and Out 3. Invalid forms are skipped, and both time bounds are inclusive and
        // apply to the snapshot's CreationTime.
        var rows = await (
                from snapshot in dbContext.Set<StoreFormProductSkuSnapshoot>()
                join form in dbContext.Set<StoreForm>() on snapshot.StoreFormId equals form.Id
                where form.FormType != StoreFormType.Check && !form.IsInvalid && skus.Any(s => s.Id == snapshot.ProductSkuId)
                select new { snapshot.ProductId, snapshot.CreationTime, Diff = snapshot.AfterNum - snapshot.BeforeNum })
            .WhereIf(begin.HasValue, x => x.CreationTime >= begin)
            .WhereIf(end.HasValue, x => x.CreationTime <= end)
            .GroupBy(x => x.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                In = g.Sum(x => x.Diff > 0 ? x.Diff : 0),
                Out = g.Sum(x => x.Diff < 0 ? -x.Diff : 0)
            })
            .ToListAsync(cancellationToken);
        // Products with no snapshot in range are missing from the dictionary, and callers read
        // them as (0, 0).
        return rows.ToDictionary(x => x.ProductId, x => (x.In, x.Out));
    }

    protected virtual async Task<List<T>> FillNavigationPropertiesAsync<T>(List<T> items, CancellationToken cancellationToken)
        where T : ProductWithNavigationProperties
    {
        var dbContext = await GetDbContextAsync();
        // Ids are collected and de-duplicated first, so related rows load in one query per kind
        // instead of one per product.
        var supplierIds = items.Where(x => x.Product.SupplierId.HasValue).Select(x => x.Product.SupplierId!.Value).Distinct().ToList();
        var factoryIds = items.Where(x => x.Product.ProductFactoryId.HasValue).Select(x => x.Product.ProductFactoryId!.Value).Distinct().ToList();
        var categoryIds = items.Where(x => x.Product.ProductCategoryId.HasValue).Select(x => x.Product.ProductCategoryId!.Value).Distinct().ToList();
        var suppliers = await dbContext.Set<Supplier>().Where(x => supplierIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        var factories = await dbContext.Set<ProductFactory>().Where(x => factoryIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        var categories = await dbContext.Set<ProductCategory>().Where(x => categoryIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        foreach (var item in items)
        {
            // A null foreign key, or a related row that was not found, leaves the property null.
            item.Supplier = item.Product.SupplierId.HasValue ? suppliers.GetValueOrDefault(item.Product.SupplierId.Value) : null;
            item.ProductFactory = item.Product.ProductFactoryId.HasValue ? factories.GetValueOrDefault(item.Product.ProductFactoryId.Value) : null;
            item.ProductCategory = item.Product.ProductCategoryId.HasValue ? categories.GetValueOrDefault(item.Product.ProductCategoryId.Value) : null;
        }
        return items;
    }

    protected virtual IQueryable<Product> Sort(IQueryable<Product> query, string? sorting)
    {
        // A blank sort string falls back to ProductCode. Otherwise every "product." prefix, in any
        // case, is removed, so "Product.Name desc" becomes "Name desc" before Dynamic LINQ parses
        // it against Product. A name that is not a Product member then throws.
        if (string.IsNullOrWhiteSpace(sorting))
        {
            return query.OrderBy(x => x.ProductCode);
        }
        // Sorting of the query models names the product's members as "product.xxx".
        return query.OrderBy(sorting.Replace("product.", "", StringComparison.OrdinalIgnoreCase));
    }

    protected virtual async Task<IQueryable<Product>> GetFilteredQueryAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        Guid? roomId = null, Guid? roomAreaId = null, bool? isExpired = null, bool? isCloseExpired = null)
    {
        var dbContext = await GetDbContextAsync();
        // Each WhereIf applies only when its argument is given, and all conditions combine with
        // AND. Numeric bounds are inclusive, e.g. singleLimitMin 5 and singleLimitMax 10 keep 5
        // through 10, and filterText matches name, code, specification or remark.
        var query = (await GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x => x.Name.Contains(filterText!) || x.ProductCode.Contains(filterText!)
                || x.Specification!.Contains(filterText!) || x.Remark!.Contains(filterText!))
            .WhereIf(!string.IsNullOrWhiteSpace(name), x => x.Name.Contains(name!))
            .WhereIf(!string.IsNullOrWhiteSpace(specification), x => x.Specification!.Contains(specification!))
            .WhereIf(singleLimitMin.HasValue, x => x.SingleLimit >= singleLimitMin)
            .WhereIf(singleLimitMax.HasValue, x => x.SingleLimit <= singleLimitMax)
            .WhereIf(warrantyMin.HasValue, x => x.Warranty >= warrantyMin)
            .WhereIf(warrantyMax.HasValue, x => x.Warranty <= warrantyMax)
            .WhereIf(warrantyType.HasValue, x => x.WarrantyType == warrantyType)
            .WhereIf(isMustReturned.HasValue, x => x.IsMustReturned == isMustReturned)
            .WhereIf(isSupportScanning.HasValue, x => x.IsSupportScanning == isSupportScanning)
            .WhereIf(!string.IsNullOrWhiteSpace(productCode), x => x.ProductCode.Contains(productCode!))
            .WhereIf(supplierId.HasValue, x => x.SupplierId == supplierId)
            .WhereIf(productFactoryId.HasValue, x => x.ProductFactoryId == productFactoryId)
            .WhereIf(ids != null && ids.Count > 0, x => ids!.Contains(x.Id));

        if (productCategoryId.HasValue)
        {
            // The category and the categories below it.
            var categories = dbContext.Set<ProductCategory>();
            // The code is fetched in its own query now, while the id list stays a subquery. When
            // no category has this id, or its code is null, only the id itself is matched.
            var code = await categories.Where(x => x.Id == productCategoryId).Select(x => x.Code).FirstOrDefaultAsync();
            var categoryIds = code == null
                ? categories.Where(x => x.Id == productCategoryId).Select(x => (Guid?)x.Id)
                : categories.Where(x => x.Code.StartsWith(code)).Select(x => (Guid?)x.Id);
            // ProductCategoryId is nullable, hence the Guid? projection, and products without a
            // category never match.
            query = query.Where(x => categoryIds.Contains(x.ProductCategoryId));
        }

        // SKU subqueries are added only when a room, location, non-empty-stock or expiry condition
        // is asked for.
        if (roomId.HasValue || roomAreaId.HasValue || ignoreEmptyStock == true || isExpired.HasValue || isCloseExpired.HasValue)
        {
            var skus = dbContext.Set<ProductSku>()
                .WhereIf(roomId.HasValue, x => x.RoomId == roomId)
                .WhereIf(roomAreaId.HasValue, x => x.ShelfId == roomAreaId);
            // A room or location keeps products with any SKU there, even at Num 0.
            // ignoreEmptyStock true requires one there with Num above 0, and false adds nothing.
            query = query.WhereIf(roomId.HasValue || roomAreaId.HasValue, x => skus.Any(s => s.ProductId == x.Id))
                .WhereIf(ignoreEmptyStock == true, x => skus.Any(s => s.ProductId == x.Id && s.Num > 0));

            // Local time from DateTime.Now is compared with ExpiredTime as stored.
            var now = DateTime.Now;
            // Example: with 30 close days the window runs from just after now to 30 days ahead,
            // and with 0 days it is empty.
            var closeTime = now.AddDays(GetCloseExpireDay());
            // Expiry checks look only at SKUs with stock, inside the room / location when one is
            // given.
            var inStock = skus.Where(s => s.Num > 0);
            // Comparing Any with the flag lets false select the opposite set. isExpired false
            // keeps products with no expired stocked SKU, which includes products with no stock at
            // all. SKUs already expired fall outside the close window.
            query = query
                .WhereIf(isExpired.HasValue, x => inStock.Any(s => s.ProductId == x.Id && s.ExpiredTime <= now) == isExpired)
                .WhereIf(isCloseExpired.HasValue, x => inStock.Any(s => s.ProductId == x.Id && s.ExpiredTime > now && s.ExpiredTime <= closeTime) == isCloseExpired);
        }
        return query;
    }

    /// <summary>
    /// Days before the expiry that count as close to it (configuration "ProductExpired:CloseExpireDay"), as the product list shows it.
    /// </summary>
    protected virtual int GetCloseExpireDay()
    {
        // A missing or non-integer setting gives 0 days, so isCloseExpired true then matches no
        // product and false matches all.
        return int.TryParse(LazyServiceProvider.LazyGetRequiredService<IConfiguration>()["ProductExpired:CloseExpireDay"], out var days) ? days : 0;
    }
}
