/*
 * Maps stock forms with their items, images and snapshots, request forms with their items and
 * attachments, and business links. A stock form deletes its items and images in cascade, and a
 * request form deletes its items and attachments. Snapshots and links are set up here only with
 * indexes on the ids they refer to.
 */
using Jalrinix.SparePartManagement.BusinessLinking;
using Jalrinix.SparePartManagement.RequestForms;
using Jalrinix.SparePartManagement.StoreForms;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

public static class StoreFormsModelCreatingExtensions
{
    public static void ConfigureStoreForms(this ModelBuilder builder)
    {
        builder.Entity<StoreForm>(b =>
        {
            b.ToTable("StoreForms");
            b.ConfigureByConvention();
            b.Property(x => x.Batch).HasMaxLength(64);
            b.HasIndex(x => x.RequestFormId);
            // CreationTime is indexed for queries that filter or sort forms by it.
            b.HasIndex(x => x.CreationTime);
            b.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.FormId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.Images).WithOne().HasForeignKey(x => x.StoreFormId).OnDelete(DeleteBehavior.Cascade);
        });
        builder.Entity<StoreFormItem>(b =>
        {
            b.ToTable("StoreFormItems");
            b.ConfigureByConvention();
            b.HasIndex(x => x.ProductId);
            b.HasIndex(x => x.ProductSkuId);
            // No delete rule is set for the product link, so EF Core's default for the key's
            // optionality applies.
            b.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId);
        });
        builder.Entity<StoreFormImage>(b =>
        {
            b.ToTable("StoreFormImages");
            b.ConfigureByConvention();
            // Images are keyed by form and file token, so a file appears only once per form.
            b.HasKey(x => new { x.StoreFormId, x.FileToken });
        });
        builder.Entity<StoreFormProductSkuSnapshoot>(b =>
        {
            b.ToTable("StoreFormProductSkuSnapshoots");
            b.ConfigureByConvention();
            b.HasIndex(x => x.ProductSkuId);
            b.HasIndex(x => x.StoreFormItemId);
        });
        builder.Entity<StoreFormProductSnapshoot>(b =>
        {
            b.ToTable("StoreFormProductSnapshoots");
            b.ConfigureByConvention();
            // Product snapshots are indexed by product and then form.
            b.HasIndex(x => new { x.ProductId, x.StoreFormId });
        });
        builder.Entity<RequestForm>(b =>
        {
            b.ToTable("RequestForms");
            b.ConfigureByConvention();
            b.Property(x => x.Code).HasMaxLength(64);
            b.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.RequestFormId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.Attachments).WithOne().HasForeignKey(x => x.RequestFormId).OnDelete(DeleteBehavior.Cascade);
        });
        builder.Entity<RequestFormItem>(b =>
        {
            b.ToTable("RequestFormItems");
            b.ConfigureByConvention();
        });
        builder.Entity<RequestFormAttachment>(b =>
        {
            b.ToTable("RequestFormAttachments");
            b.ConfigureByConvention();
            // As with images, an attachment's file token is unique within its request form.
            b.HasKey(x => new { x.RequestFormId, x.FileToken });
        });
        builder.Entity<BusinessLink>(b =>
        {
            b.ToTable("BusinessLinks");
            b.ConfigureByConvention();
            // Links are indexed at both ends, for lookups by source or by target.
            b.HasIndex(x => x.SourceId);
            b.HasIndex(x => x.TargetId);
        });
    }
}
