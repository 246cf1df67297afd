/*
 * Maps products and what hangs off them: QR codes, SKUs per room and location, stocks, coding
 * records with their items, and units. ConfigureByConvention adds ABP's standard columns. The
 * remaining calls set required fields, lengths, indexes and relationships.
 * SparePartManagementDbContext.OnModelCreating calls this method.
 */
using Jalrinix.SparePartManagement.ProductCoding;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.ProductStocks;
using Jalrinix.SparePartManagement.Units;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

public static class ProductsModelCreatingExtensions
{
    public static void ConfigureProducts(this ModelBuilder builder)
    {
        builder.Entity<Product>(b =>
        {
            b.ToTable("Products");
            b.ConfigureByConvention();
            // The product code is at most 64 characters and indexed, but not unique.
            b.Property(x => x.ProductCode).IsRequired().HasMaxLength(64);
            b.Property(x => x.Name).IsRequired();
            b.HasIndex(x => x.ProductCode);
            b.HasIndex(x => x.ParentId);
            // Every QR code needs a product. With a required key and no delete rule, EF Core
            // deletes the codes together with their product.
            b.HasMany(x => x.QrCodes).WithOne().HasForeignKey(x => x.ProductId).IsRequired();
        });

        builder.Entity<ProductQrCode>(b =>
        {
            b.ToTable("ProductQrCodes");
            b.ConfigureByConvention();
            // ValueGeneratedNever means no key is generated for a QR code, so code that inserts
            // one must set its Id itself.
            b.Property(x => x.Id).ValueGeneratedNever();
            b.Property(x => x.QrCode).IsRequired();
            b.HasIndex(x => x.QrCode);
        });

        builder.Entity<ProductSku>(b =>
        {
            b.ToTable("ProductSkus");
            b.ConfigureByConvention();
            b.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).IsRequired();
            b.HasOne(x => x.Room).WithMany().HasForeignKey(x => x.RoomId).IsRequired();
            // ShelfId is the key to the location in the room. Unlike the product and room keys, it
            // is not marked required.
            b.HasOne(x => x.RoomArea).WithMany().HasForeignKey(x => x.ShelfId);
            // The index columns run product, room, location, which fits lookups that start from
            // the product.
            b.HasIndex(x => new { x.ProductId, x.RoomId, x.ShelfId });
        });

        builder.Entity<ProductStock>(b =>
        {
            b.ToTable("ProductStocks");
            b.ConfigureByConvention();
            b.HasIndex(x => x.ProductId);
        });

        builder.Entity<ProductCode>(b =>
        {
            b.ToTable("ProductCodes");
            b.ConfigureByConvention();
            b.HasIndex(x => x.ProductId);
            b.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.ProductCodeId).IsRequired();
        });

        builder.Entity<ProductCodeItem>(b =>
        {
            b.ToTable("ProductCodeItems");
            b.ConfigureByConvention();
            // As with QR codes, each code item must get its Id from the code that creates it.
            b.Property(x => x.Id).ValueGeneratedNever();
            b.Property(x => x.Code).IsRequired();
            b.HasIndex(x => x.Code);
        });

        builder.Entity<Unit>(b =>
        {
            b.ToTable("Units");
            b.ConfigureByConvention();
            // A Unit key left at its default gets a generated value when the entity is added.
            b.Property(x => x.Id).ValueGeneratedOnAdd();
            b.Property(x => x.UnitName).IsRequired();
        });
    }
}
