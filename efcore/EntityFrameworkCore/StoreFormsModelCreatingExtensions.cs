using Microsoft.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

public static class StoreFormsModelCreatingExtensions
{
    public static void ConfigureStoreForms(this ModelBuilder builder)
    {
    }
}
