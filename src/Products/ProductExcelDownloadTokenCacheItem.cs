/*
 * Serializable cache entry that holds a single string token.
 */
using System;

namespace Jalrinix.SparePartManagement.Products
{
    [Serializable]
    public class ProductExcelDownloadTokenCacheItem
    {
        public string Token { get; set; }
    }
}
