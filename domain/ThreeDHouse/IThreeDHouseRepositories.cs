/*
 * Repository contracts for the 3D storehouse model, one per entity, all built on the generic
 * repository. Only the area repository adds a query of its own, a lookup by area code.
 */
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

public interface IThreeDHouseAreaRepository : IRepository<ThreeDHouseArea, Guid>
{
    /// <summary>
    /// includeDetails defaults to true. A null result means no area has this code.
    /// </summary>
    Task<ThreeDHouseArea?> FindByNoAsync(string no, bool includeDetails = true, CancellationToken cancellationToken = default);
}

public interface IThreeDHouseAreaStyleRepository : IRepository<ThreeDHouseAreaStyle, Guid>
{
}

public interface IThreeDHouseStoreRepository : IRepository<ThreeDHouseStore, Guid>
{
}

public interface IThreeDHouseGroupRepository : IRepository<ThreeDHouseGroup, Guid>
{
}

public interface IThreeDHouseBinRepository : IRepository<ThreeDHouseBin, Guid>
{
}

public interface IThreeDHouseAreaDesignRepository : IRepository<ThreeDHouseAreaDesign, Guid>
{
}
