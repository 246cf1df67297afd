/*
 * Serializable cache entries for store form Excel export, holding a download token and exported
 * data as text.
 */
using System;

namespace Jalrinix.SparePartManagement.StoreForms
{
    [Serializable]
    public class StoreFormExcelDownloadTokenCacheItem
    {
        public string Token { get; set; }
    }

    [Serializable]
    public class StoreFormExcelExportDataCacheItem
    {
        public string obj { get; set; }
    }
}
