/*
 * Defines composite product results that pair a ProductDto with related data.
 * ProductWithNavigationPropertiesDto adds the supplier, a category lookup, the factory and a SKU
 * list. ProductWithDetailsDto extends it with a stock total and in-store and out-store counts.
 * ProductWithFormsDto repeats those figures without supplier or SKUs, ProductWithSkuDto pairs a
 * product with SKUs only, and ProductStockWithRoomDto gives one product's quantity in one room and
 * an optional area.
 */
using System;
using System.Collections.Generic;
using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.ProductStocks.Dtos;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.Suppliers;

namespace Jalrinix.SparePartManagement.Products.Dtos;

public class ProductWithNavigationPropertiesDto
{
    public ProductDto Product { get; set; }
    public SupplierDto? Supplier { get; set; }
    /// <summary>
    /// The category comes as a LookupDto with a nullable Guid key, not as a full category DTO.
    /// </summary>
    public LookupDto<Guid?>? ProductCategory { get; set; }
    public ProductFactoryDto? ProductFactory { get; set; }
    /// <summary>
    /// Initialized empty, so Skus is never null on a new instance.
    /// </summary>
    public List<ProductSkuDto> Skus { get; set; } = new();
}

public class ProductWithDetailsDto : ProductWithNavigationPropertiesDto
{
    public ProductStockDto? Stock { get; set; }
    public decimal? InStoreCount { get; set; }
    public decimal? OutStoreCount { get; set; }
}

public class ProductWithSkuDto
{
    public ProductDto Product { get; set; }
    public List<ProductSkuDto> Skus { get; set; } = new();
}

public class ProductWithFormsDto
{
    public ProductDto Product { get; set; }
    public ProductFactoryDto? ProductFactory { get; set; }
    public LookupDto<Guid?>? ProductCategory { get; set; }
    public ProductStockDto? Stock { get; set; }
    public decimal? InStoreCount { get; set; }
    public decimal? OutStoreCount { get; set; }
}

public class ProductStockWithRoomDto
{
    public Guid ProductId { get; set; }
    public ProductDto Product { get; set; }
    public Guid RoomId { get; set; }
    public string? RoomName { get; set; }
    public Guid? RoomAreaId { get; set; }
    /// <summary>
    /// The quantity for this product in this room and area; RoomName is optional text next to
    /// RoomId.
    /// </summary>
    public decimal Num { get; set; }
}
