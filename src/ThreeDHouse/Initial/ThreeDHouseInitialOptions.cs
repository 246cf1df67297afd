/*
 * Options wrapper carrying a single AreaData value, null until a caller sets it.
 */
using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;

namespace Jalrinix.SparePartManagement.ThreeDHouse.Initial;

public class ThreeDHouseInitialOptions
{
    public AreaData Data { get; set; } = null!;
}
