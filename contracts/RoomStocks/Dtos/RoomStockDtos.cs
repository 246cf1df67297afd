/*
 * Carries room stock rows (product, room, optional area and quantity) and their filter, in which
 * each of the three ids is optional.
 */
using System;

namespace Jalrinix.SparePartManagement.RoomStocks.Dtos;

public class RoomStockDto
{
    public Guid ProductId { get; set; }
    public Guid RoomId { get; set; }
    public Guid? RoomAreaId { get; set; }
    public decimal Quantity { get; set; }
}

public class RoomStockGetInput
{
    public Guid? RoomId { get; set; }
    public Guid? RoomAreaId { get; set; }
    public Guid? ProductId { get; set; }
}
