using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Volo.Abp;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

public class ThreeDHouseAreaManager(
    IThreeDHouseAreaRepository areaRepository,
    IStoreRoomRepository storeRoomRepository,
    IStoreRoomAreaRepository storeRoomAreaRepository) : DomainService, IThreeDHouseAreaManager
{
    /// <summary>
    /// Every bin of the area becomes a location of the area's store room, its No being the location
    /// code: a missing location is created, an existing one takes the bin's name. Locations without a
    /// bin are left as they are.
    /// </summary>
    public virtual async Task<ThreeDHouseArea> UpdateToStoreRoomAsync(Guid areaId)
    {
        var area = await areaRepository.GetAsync(areaId).ConfigureAwait(false);
        if (!area.StoreRoomId.HasValue)
        {
            throw new UserFriendlyException($"区域{area.No}没有关联库房！");
        }

        var room = await storeRoomRepository.GetAsync(area.StoreRoomId.Value).ConfigureAwait(false);
        var locations = (await storeRoomAreaRepository.GetListAsync(x => x.RoomId == room.Id).ConfigureAwait(false))
            .GroupBy(x => x.Code).ToDictionary(x => x.Key, x => x.First());
        foreach (var bin in area.Stores.SelectMany(x => x.Groups).SelectMany(x => x.Bins))
        {
            var name = string.IsNullOrWhiteSpace(bin.Name) ? bin.No : bin.Name;
            var fullName = $"{room.Name}/{name}";
            if (!locations.TryGetValue(bin.No, out var location))
            {
                location = new StoreRoomArea(GuidGenerator.Create(), room.Id, bin.No, name, fullName, room.TenantId);
                locations[bin.No] = location;
                await storeRoomAreaRepository.InsertAsync(location).ConfigureAwait(false);
            }
            else if (location.Name != name || location.FullName != fullName)
            {
                location.Name = name;
                location.AreaName = name;
                location.FullName = fullName;
                await storeRoomAreaRepository.UpdateAsync(location).ConfigureAwait(false);
            }
        }

        return area;
    }
}
