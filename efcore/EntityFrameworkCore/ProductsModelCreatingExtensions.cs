using Microsoft.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

public static class ProductsModelCreatingExtensions
{
    public static void ConfigureProducts(this ModelBuilder builder)
    {
    }
}
