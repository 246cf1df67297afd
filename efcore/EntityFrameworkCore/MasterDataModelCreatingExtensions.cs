/*
 * Maps the master-data entities to tables: suppliers, factories, tags, store boxes and their
 * suggestions. ConfigureByConvention adds ABP's standard columns to each entity. Names and codes
 * are required, and most of them are indexed. SparePartManagementDbContext.OnModelCreating calls
 * this method.
 */
using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.StoreBoxes;
using Jalrinix.SparePartManagement.Suppliers;
using Jalrinix.SparePartManagement.Tags;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

public static class MasterDataModelCreatingExtensions
{
    public static void ConfigureMasterData(this ModelBuilder builder)
    {
        builder.Entity<Supplier>(b =>
        {
            b.ToTable("Suppliers");
            b.ConfigureByConvention();
            b.Property(x => x.SupplierName).IsRequired();
            // The index is not unique, so two suppliers may share a name.
            b.HasIndex(x => x.SupplierName);
        });

        builder.Entity<ProductFactory>(b =>
        {
            b.ToTable("ProductFactories");
            b.ConfigureByConvention();
            b.Property(x => x.FactoryName).IsRequired();
            b.HasIndex(x => x.FactoryName);
        });

        builder.Entity<Tag>(b =>
        {
            b.ToTable("Tags");
            b.ConfigureByConvention();
            b.Property(x => x.Name).IsRequired();
        });

        builder.Entity<StoreBox>(b =>
        {
            b.ToTable("StoreBoxes");
            b.ConfigureByConvention();
            b.Property(x => x.Code).IsRequired();
            b.HasIndex(x => x.Code);
            // Every suggestion needs a store box. For a required relationship with no delete rule
            // set, EF Core deletes the suggestions together with their box.
            b.HasMany(x => x.Suggests).WithOne().HasForeignKey(x => x.StoreBoxId).IsRequired();
        });

        builder.Entity<StoreBoxSuggest>(b =>
        {
            b.ToTable("StoreBoxSuggests");
            b.ConfigureByConvention();
            // The composite key allows one suggestion per pair of box and product.
            b.HasKey(x => new { x.StoreBoxId, x.ProductId });
        });
    }
}
