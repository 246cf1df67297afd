/*
 * Maps the 3D storehouse tree, area designs, product categories and direct scraps. Deleting an
 * area cascades through its styles and stores, a store through its groups, and a group through its
 * bins, so removing an area removes the whole tree. Codes at every level of the tree are required
 * and limited to 128 characters, which bounds the prefixed codes ReplaceNo produces.
 */
using Jalrinix.SparePartManagement.DirectScraps;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.ThreeDHouse;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

public static class ThreeDHouseModelCreatingExtensions
{
    public static void ConfigureThreeDHouse(this ModelBuilder builder)
    {
        builder.Entity<ThreeDHouseArea>(b =>
        {
            b.ToTable("ThreeDHouseAreas");
            b.ConfigureByConvention();
            b.Property(x => x.No).IsRequired().HasMaxLength(128);
            // The area code index is not unique.
            b.HasIndex(x => x.No);
            // StoreRoomId is indexed for finding the areas linked to a store room.
            b.HasIndex(x => x.StoreRoomId);
            b.HasMany(x => x.AreaStyles).WithOne().HasForeignKey(x => x.AreaId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.Stores).WithOne().HasForeignKey(x => x.AreaId).OnDelete(DeleteBehavior.Cascade);
        });
        builder.Entity<ThreeDHouseAreaStyle>(b =>
        {
            b.ToTable("ThreeDHouseAreaStyles");
            b.ConfigureByConvention();
            // ObjectName is required and at most 256 characters; no index is set on it.
            b.Property(x => x.ObjectName).IsRequired().HasMaxLength(256);
        });
        builder.Entity<ThreeDHouseStore>(b =>
        {
            b.ToTable("ThreeDHouseStores");
            b.ConfigureByConvention();
            b.Property(x => x.No).IsRequired().HasMaxLength(128);
            b.HasMany(x => x.Groups).WithOne().HasForeignKey(x => x.StoreId).OnDelete(DeleteBehavior.Cascade);
        });
        builder.Entity<ThreeDHouseGroup>(b =>
        {
            b.ToTable("ThreeDHouseGroups");
            b.ConfigureByConvention();
            b.Property(x => x.No).IsRequired().HasMaxLength(128);
            b.HasMany(x => x.Bins).WithOne().HasForeignKey(x => x.GroupId).OnDelete(DeleteBehavior.Cascade);
        });
        builder.Entity<ThreeDHouseBin>(b =>
        {
            b.ToTable("ThreeDHouseBins");
            b.ConfigureByConvention();
            // Bins are the level whose No ThreeDHouseAreaManager writes to store-room locations as
            // their code.
            b.Property(x => x.No).IsRequired().HasMaxLength(128);
        });
        builder.Entity<ThreeDHouseAreaDesign>(b =>
        {
            b.ToTable("ThreeDHouseAreaDesigns");
            b.ConfigureByConvention();
            // RoomId is indexed for loading a room's design.
            b.HasIndex(x => x.RoomId);
        });

        builder.Entity<ProductCategory>(b =>
        {
            b.ToTable("ProductCategories");
            b.ConfigureByConvention();
            b.Property(x => x.Name).IsRequired().HasMaxLength(256);
            // The category code allows up to 512 characters. Both the code and ParentId are
            // indexed, for lookups by code and of a parent's children.
            b.Property(x => x.Code).IsRequired().HasMaxLength(512);
            b.HasIndex(x => x.Code);
            b.HasIndex(x => x.ParentId);
        });

        builder.Entity<DirectScrap>(b =>
        {
            b.ToTable("DirectScraps");
            b.ConfigureByConvention();
            // A scrap record deletes its items with it.
            b.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.DirectScrapId).OnDelete(DeleteBehavior.Cascade);
        });
        builder.Entity<DirectScrapItem>(b =>
        {
            b.ToTable("DirectScrapItems");
            b.ConfigureByConvention();
            // These two display properties have no columns, so the code that reads the items must
            // fill them.
            b.Ignore(x => x.ReturnInStoreFormTitle);
            b.Ignore(x => x.CreatorName);
            b.HasIndex(x => x.DirectScrapId);
        });
    }
}
