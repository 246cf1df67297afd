namespace Jalrinix.SparePartManagement.StoreCheckForms;

/// <summary>
/// 用户的房间可盘点标识缓存。
/// </summary>
public class UserCheckableForRoomCache
{
    /// <summary>
    /// 用户Id。
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// 房间Id。
    /// </summary>
    public Guid RoomId { get; set; }

    /// <summary>
    /// 用户的房间可盘点标识。
    /// </summary>
    public bool Checkabled { get; set; }
}
