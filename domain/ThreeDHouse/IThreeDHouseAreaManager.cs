namespace Jalrinix.SparePartManagement.ThreeDHouse;

public interface IThreeDHouseAreaManager
{
    /// <summary>
    /// Writes the area's bins into its store room as locations (库位) and returns the area.
    /// </summary>
    Task<ThreeDHouseArea> UpdateToStoreRoomAsync(Guid areaId);
}
