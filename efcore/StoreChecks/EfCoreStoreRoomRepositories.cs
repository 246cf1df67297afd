/*
 * Provides EF Core repositories for store rooms and their areas. Rooms use only the base ABP
 * repository. Areas add a product-category include and a list query filtered by text and room.
 */
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.StoreChecks;

public class EfCoreStoreRoomRepository : EfCoreRepository<SparePartManagementDbContext, StoreRoom, Guid>,
    IStoreRoomRepository
{
    public EfCoreStoreRoomRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }
}

public class EfCoreStoreRoomAreaRepository : EfCoreRepository<SparePartManagementDbContext, StoreRoomArea, Guid>,
    IStoreRoomAreaRepository
{
    public EfCoreStoreRoomAreaRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Loads each area's ProductCategories with the area. GetListAsync below starts from the plain
    /// queryable, not from this one.
    /// </summary>
    public override async Task<IQueryable<StoreRoomArea>> WithDetailsAsync()
    {
        return (await GetQueryableAsync()).Include(x => x.ProductCategories);
    }

    public virtual async Task<List<StoreRoomArea>> GetListAsync(string? filterText, Guid? roomId,
        CancellationToken cancellationToken = default)
    {
        // Text matches a substring of Code, or of Name or FullName when those are not null.
        // Results come ordered by Code, all in one list.
        return await (await GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x => x.Code.Contains(filterText!) ||
                (x.Name != null && x.Name.Contains(filterText!)) ||
                (x.FullName != null && x.FullName.Contains(filterText!)))
            .WhereIf(roomId.HasValue, x => x.RoomId == roomId)
            .OrderBy(x => x.Code)
            .ToListAsync(cancellationToken);
    }
}
