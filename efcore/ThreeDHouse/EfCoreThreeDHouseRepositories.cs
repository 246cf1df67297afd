/*
 * Provides EF Core repositories for a layered 3D warehouse model. Areas hold stores, stores hold
 * groups and groups hold bins, while areas also carry styles. Each WithDetailsAsync loads the
 * levels beneath its own entity. Bins, area styles and area designs use only the base repository.
 */
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

public class EfCoreThreeDHouseAreaRepository : EfCoreRepository<SparePartManagementDbContext, ThreeDHouseArea, Guid>,
    IThreeDHouseAreaRepository
{
    public EfCoreThreeDHouseAreaRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Finds an area by its No and returns the first match or null. Details load by default, so the
    /// whole store, group and bin tree comes back unless includeDetails is false.
    /// </summary>
    public virtual async Task<ThreeDHouseArea?> FindByNoAsync(string no, bool includeDetails = true,
        CancellationToken cancellationToken = default)
    {
        return await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync())
            .FirstOrDefaultAsync(x => x.No == no, cancellationToken);
    }

    public override async Task<IQueryable<ThreeDHouseArea>> WithDetailsAsync()
    {
        // AsSplitQuery sends one SQL query per included collection instead of one large join. This
        // keeps the row count from multiplying across styles, stores, groups and bins.
        return (await GetQueryableAsync()).AsSplitQuery()
            .Include(x => x.AreaStyles)
            .Include(x => x.Stores).ThenInclude(x => x.Groups).ThenInclude(x => x.Bins);
    }
}

public class EfCoreThreeDHouseStoreRepository : EfCoreRepository<SparePartManagementDbContext, ThreeDHouseStore, Guid>,
    IThreeDHouseStoreRepository
{
    public EfCoreThreeDHouseStoreRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public override async Task<IQueryable<ThreeDHouseStore>> WithDetailsAsync()
    {
        // Loads a store's groups and each group's bins in the same query.
        return (await GetQueryableAsync()).Include(x => x.Groups).ThenInclude(x => x.Bins);
    }
}

public class EfCoreThreeDHouseGroupRepository : EfCoreRepository<SparePartManagementDbContext, ThreeDHouseGroup, Guid>,
    IThreeDHouseGroupRepository
{
    public EfCoreThreeDHouseGroupRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public override async Task<IQueryable<ThreeDHouseGroup>> WithDetailsAsync()
    {
        // Loads each group's bins with the group.
        return (await GetQueryableAsync()).Include(x => x.Bins);
    }
}

public class EfCoreThreeDHouseBinRepository : EfCoreRepository<SparePartManagementDbContext, ThreeDHouseBin, Guid>,
    IThreeDHouseBinRepository
{
    public EfCoreThreeDHouseBinRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }
}

public class EfCoreThreeDHouseAreaStyleRepository
    : EfCoreRepository<SparePartManagementDbContext, ThreeDHouseAreaStyle, Guid>, IThreeDHouseAreaStyleRepository
{
    public EfCoreThreeDHouseAreaStyleRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }
}

public class EfCoreThreeDHouseAreaDesignRepository
    : EfCoreRepository<SparePartManagementDbContext, ThreeDHouseAreaDesign, Guid>, IThreeDHouseAreaDesignRepository
{
    public EfCoreThreeDHouseAreaDesignRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }
}
