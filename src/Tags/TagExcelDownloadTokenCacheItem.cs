/*
 * Serializable holder for one token string, which stays null until assigned.
 */
namespace Jalrinix.SparePartManagement.Tags;

[Serializable]
public class TagExcelDownloadTokenCacheItem
{
    public string Token { get; set; } = null!;
}
