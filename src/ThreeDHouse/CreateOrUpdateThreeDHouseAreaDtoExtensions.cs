/*
 * Renumbers a 3D-house area DTO in place. The area takes the new number, and every store, group
 * and bin number beneath it is rewritten by the private ReplaceNo so that each one carries the
 * area number as its prefix.
 */
using Jalrinix.SparePartManagement.ThreeDHouse.Dtos;

namespace Jalrinix.SparePartManagement.ThreeDHouse;

public static class CreateOrUpdateThreeDHouseAreaDtoExtensions
{
    public static CreateOrUpdateThreeDHouseAreaDto ReplaceNo(this CreateOrUpdateThreeDHouseAreaDto area, string oldNo, string newNo)
    {
        var areaNo = newNo;
        area.No = areaNo;
        foreach (var store in area.Stores)
        {
            store.No = ReplaceNo(oldNo, areaNo, store.No);
            foreach (var group in store.Groups)
            {
                group.No = ReplaceNo(oldNo, areaNo, group.No);
                foreach (var bin in group.Bins)
                {
                    bin.No = ReplaceNo(oldNo, areaNo, bin.No);
                }
            }
        }
        // The same instance is returned after being mutated, so the caller's DTO is changed and
        // calls can be chained.
        return area;
    }


    private static string ReplaceNo(string oldNo, string areaNo, string replacedNo)
    {
        // ReplaceFirst runs only when the number starts with oldNo; otherwise areaNo is prepended,
        // e.g. areaNo "B2" turns "S01" into "B2S01". A null child number throws here.
        if (replacedNo.StartsWith(oldNo))
        {
            replacedNo = replacedNo.ReplaceFirst(oldNo, areaNo);
        }
        else
        {
            replacedNo = $"{areaNo}{replacedNo}";
        }
        return replacedNo;
    }
}
