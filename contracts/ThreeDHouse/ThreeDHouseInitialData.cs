/*
 * Plain classes without ids that nest the area template: an area with styles and stores, a store
 * with groups, a group with bins. Stores, Groups and Bins start as empty lists, so binding leaves
 * them empty when configuration gives none, but AreaStyles has no initializer and stays null.
 */
namespace Jalrinix.SparePartManagement.ThreeDHouse.Dtos;

/// <summary>
/// The 3D template of a new area, bound from the configuration section "ThreeDHouseInitialOptions:Data".
/// </summary>
public class AreaData
{
    public string? No { get; set; }
    public string? Name { get; set; }
    public List<AreaStyleData>? AreaStyles { get; set; }
    public List<StoreData> Stores { get; set; } = new();
}

public class AreaStyleData
{
    public string ObjectName { get; set; }
    public string? Style { get; set; }
}

public class StoreData
{
    public string No { get; set; }
    public string? Name { get; set; }
    public List<GroupData> Groups { get; set; } = new();
}

public class GroupData
{
    public string No { get; set; }
    public string? Name { get; set; }
    public List<BinData> Bins { get; set; } = new();
}

public class BinData
{
    public string No { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
}
