using System;

namespace Jalrinix.SparePartManagement.RequestForms;

/// <summary>
/// Serializable so the item can be stored in a distributed cache.
/// </summary>
[Serializable]
public class RequestFormExcelDownloadTokenCacheItem
{
    public string Token { get; set; }

    /// <summary>
    /// The user who asked for the token; the anonymous export lists this user's forms.
    /// </summary>
    public Guid UserId { get; set; }
}
