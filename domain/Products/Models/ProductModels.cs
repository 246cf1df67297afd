using System;
using System.Collections.Generic;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.ProductStocks;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Suppliers;

namespace Jalrinix.SparePartManagement.Products.Models;

public class ProductWithNavigationProperties
{
    public Product Product { get; set; }
    public Supplier? Supplier { get; set; }
    public ProductCategory? ProductCategory { get; set; }
    public ProductFactory? ProductFactory { get; set; }
}

public class ProductWithDetails : ProductWithNavigationProperties
{
    /// <summary>
    /// The SKUs in the room / location; filled when stocks are asked for.
    /// </summary>
    public List<ProductSku> Skus { get; set; } = new();
    public ProductStock? Stock { get; set; }
    /// <summary>
    /// In / out totals in the time range; filled when store-form counts are asked for.
    /// </summary>
    public decimal? InStoreCount { get; set; }
    public decimal? OutStoreCount { get; set; }
}

public class ProductWithSkuModel
{
    public Product Product { get; set; }
    public List<ProductSku> Skus { get; set; } = new();
}

public class ProductWithForms
{
    public Product Product { get; set; }
    public ProductFactory? ProductFactory { get; set; }
    public ProductCategory? ProductCategory { get; set; }
    public ProductStock? Stock { get; set; }
    public decimal? InStoreCount { get; set; }
    public decimal? OutStoreCount { get; set; }
}

/// <summary>
/// Stock of a product in a room (and location).
/// </summary>
public class ProductStockWithRoom
{
    public Guid ProductId { get; set; }
    public Product Product { get; set; }
    public Guid RoomId { get; set; }
    public StoreRoom? Room { get; set; }
    public Guid? RoomAreaId { get; set; }
    public decimal Num { get; set; }
}
