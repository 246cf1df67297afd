/*
 * Turns an area DTO into a design DTO by serializing the whole area to a JSON string and copying
 * its name, creation time and creator.
 */
using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;
using Volo.Abp.Json;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

public static class ThreeDHouseAreaDtoExtensions
{
    /// <summary>
    /// The second Serialize argument is passed as false instead of taking the serializer's default.
    /// </summary>
    public static string ToJson(this ThreeDHouseAreaDto dto, IJsonSerializer jsonSerializer) =>
        jsonSerializer.Serialize(dto, false);

    public static ThreeDHouseAreaDesignDto ToJsonDto(this ThreeDHouseAreaDto dto, IJsonSerializer jsonSerializer)
    {
        var json = dto.ToJson(jsonSerializer);
        var result = new ThreeDHouseAreaDesignDto { Json = json, Name = dto.Name };
        result.CreationTime = dto.CreationTime;
        result.CreatorId = dto.CreatorId;
        // A fresh random Id on every call, so converting the same area twice yields two different
        // Ids.
        result.Id = Guid.NewGuid();
        return result;
    }
}
