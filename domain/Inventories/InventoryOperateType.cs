using System.ComponentModel;

namespace Jalrinix.SparePartManagement.Inventories;

/// <summary>
/// The direction of a stock movement in the inventory ledger.
/// </summary>
public enum InventoryOperateType
{
    [Description("入库")] InStore = 0,
    [Description("出库")] OutStore = 1
}
