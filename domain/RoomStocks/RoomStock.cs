using System;

namespace Jalrinix.SparePartManagement.RoomStocks;

/// <summary>
/// Stock of a product in a room and location, summed over its SKUs.
/// </summary>
public class RoomStock
{
    public Guid ProductId { get; set; }

    public Guid RoomId { get; set; }

    public Guid? RoomAreaId { get; set; }

    public decimal Quantity { get; set; }
}
