using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.StoreRoomAreas;

public interface IStoreRoomAreaRepository : IRepository<StoreRoomArea, Guid>
{
    /// <summary>
    /// The locations matching the text (code, name or full name) in the room, ordered by code.
    /// </summary>
    Task<List<StoreRoomArea>> GetListAsync(string? filterText, Guid? roomId,
        CancellationToken cancellationToken = default);
}
