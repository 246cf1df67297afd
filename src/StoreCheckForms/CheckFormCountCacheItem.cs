/*
 * Wraps one long value in a class so it can be stored as an object.
 */
namespace Jalrinix.SparePartManagement.StoreCheckForms;

public class CheckFormCountCacheItem
{
    public long Value { get; set; }
}
