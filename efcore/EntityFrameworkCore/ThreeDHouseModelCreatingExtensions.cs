using Microsoft.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

public static class ThreeDHouseModelCreatingExtensions
{
    public static void ConfigureThreeDHouse(this ModelBuilder builder)
    {
    }
}
