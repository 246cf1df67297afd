/*
 * Serializable cache entry holding a single Excel download token string.
 */
using System;

namespace Jalrinix.SparePartManagement.StoreCheckForms
{
    [Serializable]
    public class StoreCheckFormExcelDownloadTokenCacheItem
    {
        public string Token { get; set; }
    }
}
