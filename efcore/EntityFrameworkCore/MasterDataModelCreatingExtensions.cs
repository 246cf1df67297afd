using Microsoft.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.EntityFrameworkCore;

public static class MasterDataModelCreatingExtensions
{
    public static void ConfigureMasterData(this ModelBuilder builder)
    {
    }
}
