/*
 * Product data access beyond the generic repository: lookups by code, QR code or id without
 * tracking, child products, products and stock by room, and several filtered query families. Each
 * family pairs a count method with a list method that takes the same filters plus sorting and
 * paging. The lists return products joined with navigation properties, details, SKUs or store
 * forms.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Products.Models;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.Products;

public interface IProductRepository : IRepository<Product, Guid>
{
    /// <summary>
    /// Finds a product by its product code; null when none matches.
    /// </summary>
    Task<Product?> FindByCodeAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds a product by a scanned QR code value; null when none matches.
    /// </summary>
    Task<Product?> FindByQrCodeAsync(string qrCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads by id without unit-of-work tracking, so changes made to the result are not saved
    /// automatically.
    /// </summary>
    Task<Product?> FindByIdAndNoTracking(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads the products whose ids are in the list.
    /// </summary>
    Task<List<Product>> GetListByIdsAsync(List<Guid> ids, CancellationToken cancellationToken = default);

    /// <summary>
    /// The child products of the given parent product.
    /// </summary>
    Task<List<Product>> GetChildrenAsync(Guid parentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts the products in a room; unlike the filtered counts below, it returns an int.
    /// </summary>
    Task<int> GetCountInRoomAsync(Guid roomId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Page of the products in a room; skipCount defaults to 0, but maxResultCount must be given.
    /// </summary>
    Task<List<Product>> GetListInRoomAsync(Guid roomId, string? sorting, int maxResultCount, int skipCount = 0, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stock of one product broken down by room, for the given room ids.
    /// </summary>
    Task<List<ProductStockWithRoom>> GetProductStockInRoomsAsync(Guid productId, List<Guid>? roomIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stock of a parent product's children, optionally narrowed to one room area.
    /// </summary>
    Task<List<ProductStockWithRoom>> GetChildrenProductStockInRoomAreaAsync(Guid parentProductId, Guid? roomAreaId, CancellationToken cancellationToken = default);

    /// <summary>
    /// One product together with its related entities.
    /// </summary>
    Task<ProductWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Holds the filter block shared by every query below: text, name, specification, single-limit
    /// and warranty ranges, flags, code, supplier, category, factory, an id list and
    /// ignoreEmptyStock; it takes no room filters.
    /// </summary>
    Task<List<Product>> GetListAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        string? sorting, int maxResultCount, int skipCount = 0, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds room, room area, isExpired and isCloseExpired to the shared block and pairs with
    /// GetListWithNavigationPropertiesAsync.
    /// </summary>
    Task<long> GetCountWithNavigationPropertiesAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        Guid? roomId, Guid? roomAreaId, bool? isExpired, bool? isCloseExpired, CancellationToken cancellationToken = default);

    Task<List<ProductWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        Guid? roomId, Guid? roomAreaId, bool? isExpired, bool? isCloseExpired,
        string? sorting, int maxResultCount, int skipCount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds the stock and store-form switches, room filters and a store-form operation time window,
    /// and pairs with GetListWithDetailsAsync.
    /// </summary>
    Task<long> GetCountWithDetailsAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        bool includeStocks, Guid? roomId, Guid? roomAreaId, bool includeStoreFromCount, DateTime? storeFromOperationBeginTime, DateTime? storeFromOperationEndTime,
        CancellationToken cancellationToken = default);

    Task<List<ProductWithDetails>> GetListWithDetailsAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        bool includeStocks, Guid? roomId, Guid? roomAreaId, bool includeStoreFromCount, DateTime? storeFromOperationBeginTime, DateTime? storeFromOperationEndTime,
        string? sorting, int maxResultCount, int skipCount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Room-filtered count for GetListWithSkuAsync, which returns ProductWithSkuModel rows.
    /// </summary>
    Task<long> GetCountWithSkuAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        Guid? roomId, Guid? roomAreaId, CancellationToken cancellationToken = default);

    Task<List<ProductWithSkuModel>> GetListWithSkuAsync(
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        Guid? roomId, Guid? roomAreaId, string? sorting, int maxResultCount, int skipCount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Puts the begin, end, room and room area filters before the shared block instead of after it.
    /// </summary>
    Task<long> GetCountWithFormsAsync(
        DateTime? begin, DateTime? end, Guid? roomId, Guid? roomAreaId,
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes skipCount before maxResultCount, the reverse of the other list methods, so positional
    /// callers must match that order; withDetails exists only on the list, not on its count.
    /// </summary>
    Task<List<ProductWithForms>> GetListWithFormsAsync(
        DateTime? begin, DateTime? end, Guid? roomId, Guid? roomAreaId,
        string? filterText, string? name, string? specification, decimal? singleLimitMin, decimal? singleLimitMax, int? warrantyMin, int? warrantyMax, WarrantyType? warrantyType,
        bool? isMustReturned, bool? isSupportScanning, string? productCode, Guid? supplierId, Guid? productCategoryId, Guid? productFactoryId, List<Guid>? ids, bool? ignoreEmptyStock,
        bool withDetails, string? sorting, int skipCount, int maxResultCount, CancellationToken cancellationToken = default);
}
