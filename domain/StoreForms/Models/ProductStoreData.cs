/*
 * Quantity of one product in one room and optional shelf, part of GetItemListAsync's result.
 */
using System;

namespace Jalrinix.SparePartManagement.StoreForms.Models;

/// <summary>
/// 产品在库房库位的库存
/// </summary>
public class ProductStoreData
{
    public Guid ProductId { get; set; }
    public Guid RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public decimal Num { get; set; }
}
