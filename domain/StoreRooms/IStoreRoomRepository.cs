/*
 * Store room repository with no members beyond the generic repository.
 */
using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.StoreRooms;

public interface IStoreRoomRepository : IRepository<StoreRoom, Guid>
{
}
