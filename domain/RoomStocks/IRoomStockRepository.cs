/*
 * Reads stock summed per product, room and location, with each filter optional.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalrinix.SparePartManagement.RoomStocks;

public interface IRoomStockRepository
{
    Task<List<RoomStock>> GetListAsync(Guid? roomId, Guid? roomAreaId, Guid? productId, CancellationToken cancellationToken = default);
}
