using Microsoft.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

public static class StoreChecksModelCreatingExtensions
{
    public static void ConfigureStoreChecks(this ModelBuilder builder)
    {
    }
}
