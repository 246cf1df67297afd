/*
 * Cache entry pairing a name with a value, with a parameterless constructor.
 */
using Volo.Abp;

namespace Jalrinix.SparePartManagement.Products
{
    public class NameValueCacheItem : NameValue
    {
        public NameValueCacheItem()
        { }
    }
}
