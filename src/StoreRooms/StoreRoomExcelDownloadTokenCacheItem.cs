/*
 * A serializable cache entry that holds a single download token for store room Excel export.
 */
using System;

namespace Jalrinix.SparePartManagement.StoreRooms
{
    [Serializable]
    public class StoreRoomExcelDownloadTokenCacheItem
    {
        public string Token { get; set; }
    }
}
