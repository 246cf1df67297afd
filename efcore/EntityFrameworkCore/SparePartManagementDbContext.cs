/*
 * EF Core context for the whole application. It builds its model from ABP's base configuration and
 * then the five feature extensions.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

public class SparePartManagementDbContext : AbpDbContext<SparePartManagementDbContext>
{
    public SparePartManagementDbContext(DbContextOptions<SparePartManagementDbContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // The base call runs first so ABP's own mapping is in place before the extensions add
        // their tables.
        base.OnModelCreating(builder);
        builder.ConfigureProducts();
        builder.ConfigureStoreForms();
        builder.ConfigureStoreChecks();
        builder.ConfigureThreeDHouse();
        builder.ConfigureMasterData();
    }
}
