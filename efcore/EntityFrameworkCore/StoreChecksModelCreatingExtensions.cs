/*
 * Maps store rooms and their locations, stock-check plans, jobs and forms, and inventory records.
 * Most links use Restrict, so a room, plan, job, location or product that is still referenced
 * cannot be deleted. A check form, by contrast, deletes its items, products and users with it, and
 * a location deletes its category links. Items also go with their form product through a composite
 * key.
 */
using Jalrinix.SparePartManagement.Inventories;
using Jalrinix.SparePartManagement.StoreCheckForms;
using Jalrinix.SparePartManagement.StoreCheckJobs;
using Jalrinix.SparePartManagement.StoreChecks;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

public static class StoreChecksModelCreatingExtensions
{
    public static void ConfigureStoreChecks(this ModelBuilder builder)
    {
        builder.Entity<StoreRoom>(b =>
        {
            b.ToTable("StoreRooms");
            b.ConfigureByConvention();
            // The room code is required, at most 64 characters, and indexed without uniqueness.
            b.Property(x => x.Code).IsRequired().HasMaxLength(64);
            b.Property(x => x.No).HasMaxLength(64);
            b.Property(x => x.Name).IsRequired().HasMaxLength(256);
            b.HasIndex(x => x.Code);
        });
        builder.Entity<StoreRoomArea>(b =>
        {
            b.ToTable("StoreRoomAreas");
            b.ConfigureByConvention();
            b.Property(x => x.Code).IsRequired().HasMaxLength(64);
            b.Property(x => x.No).HasMaxLength(64);
            b.Property(x => x.Name).HasMaxLength(256);
            b.Property(x => x.AreaName).HasMaxLength(256);
            b.Property(x => x.FullName).HasMaxLength(512);
            // Restrict makes deleting a room that still has locations fail instead of removing the
            // locations.
            b.HasOne<StoreRoom>().WithMany().HasForeignKey(x => x.RoomId).OnDelete(DeleteBehavior.Restrict);
            // Category links belong to the location and are deleted with it.
            b.HasMany(x => x.ProductCategories).WithOne().HasForeignKey(x => x.StoreRoomAreaId)
                .OnDelete(DeleteBehavior.Cascade);
            // The index leads with RoomId, which fits ThreeDHouseAreaManager loading every
            // location of a room. It does not stop two locations of a room from sharing a code.
            b.HasIndex(x => new { x.RoomId, x.Code });
        });
        builder.Entity<StoreRoomAreaProductCategory>(b =>
        {
            b.ToTable("StoreRoomAreaProductCategories");
            b.ConfigureByConvention();
            // The composite key lets a category be linked to a given location only once.
            b.HasKey(x => new { x.StoreRoomAreaId, x.ProductCategoryId });
        });

        builder.Entity<StoreCheckPlan>(b =>
        {
            b.ToTable("StoreCheckPlans");
            b.ConfigureByConvention();
            b.Property(x => x.Name).IsRequired().HasMaxLength(256);
            b.Property(x => x.Cron).HasMaxLength(128);
            b.Property(x => x.WorkflowKey).HasMaxLength(128);
        });
        builder.Entity<StoreCheckJob>(b =>
        {
            b.ToTable("StoreCheckJobs");
            b.ConfigureByConvention();
            b.Property(x => x.Title).IsRequired().HasMaxLength(512);
            // A plan or room that still has jobs cannot be deleted.
            b.HasOne(x => x.Plan).WithMany().HasForeignKey(x => x.PlanId).OnDelete(DeleteBehavior.Restrict);
            b.HasOne(x => x.Room).WithMany().HasForeignKey(x => x.RoomId).OnDelete(DeleteBehavior.Restrict);
        });

        builder.Entity<StoreCheckForm>(b =>
        {
            b.ToTable("StoreCheckForms");
            b.ConfigureByConvention();
            b.Property(x => x.Batch).IsRequired().HasMaxLength(64);
            b.HasIndex(x => x.Batch);
            b.HasOne(x => x.Room).WithMany().HasForeignKey(x => x.RoomId).OnDelete(DeleteBehavior.Restrict);
            b.HasOne(x => x.Plan).WithMany().HasForeignKey(x => x.PlanId).OnDelete(DeleteBehavior.Restrict);
            // Forms keep their room, plan and job from being deleted.
            b.HasOne(x => x.Job).WithMany().HasForeignKey(x => x.JobId).OnDelete(DeleteBehavior.Restrict);
            // Items, products and users are owned by the form and are removed with it.
            b.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.FormId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.Products).WithOne().HasForeignKey(x => x.FormId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.Users).WithOne().HasForeignKey(x => x.FormId).OnDelete(DeleteBehavior.Cascade);
        });
        builder.Entity<StoreCheckFormItem>(b =>
        {
            b.ToTable("StoreCheckFormItems");
            b.ConfigureByConvention();
            b.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            b.HasOne(x => x.Room).WithMany().HasForeignKey(x => x.RoomId).OnDelete(DeleteBehavior.Restrict);
            // ShelfId points to the StoreRoomArea location of the counted item; that location
            // cannot be deleted while items reference it.
            b.HasOne(x => x.RoomArea).WithMany().HasForeignKey(x => x.ShelfId).OnDelete(DeleteBehavior.Restrict);
            // An item counts a product of its form: it goes with that product.
            b.HasOne<StoreCheckFormProduct>().WithMany().HasForeignKey(x => new { x.FormId, x.ProductId })
                .OnDelete(DeleteBehavior.Cascade);
            // This index covers the same columns, in the same order, as the composite foreign key
            // to StoreCheckFormProduct.
            b.HasIndex(x => new { x.FormId, x.ProductId });
        });
        builder.Entity<StoreCheckFormProduct>(b =>
        {
            b.ToTable("StoreCheckFormProducts");
            b.ConfigureByConvention();
            // The key on FormId and ProductId lets a form list a product only once. It is also the
            // target of the items' composite foreign key.
            b.HasKey(x => new { x.FormId, x.ProductId });
            b.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<StoreCheckFormUser>(b =>
        {
            b.ToTable("StoreCheckFormUsers");
            // Mapped by convention only. Its link to the form comes from StoreCheckForm's Users
            // relationship, which deletes users with the form.
            b.ConfigureByConvention();
        });

        builder.Entity<Inventory>(b =>
        {
            b.ToTable("Inventories");
            b.ConfigureByConvention();
            // The batch is at most 64 characters and indexed, as is the product, for inventory
            // lookups on either.
            b.Property(x => x.Batch).HasMaxLength(64);
            b.Property(x => x.OperatorName).HasMaxLength(256);
            b.HasIndex(x => x.ProductId);
            b.HasIndex(x => x.Batch);
        });
    }
}
