/*
 * Form types stored as 0 to 12. The Chinese-named members are aliases with the same numbers and
 * the same Description, so parsing either name gives the same value.
 */
using System.ComponentModel;

namespace Jalrinix.SparePartManagement.StoreForms;

/// <summary>
/// 出入库单类型；中文成员名是同一取值的别名
/// </summary>
public enum StoreFormType
{
    [Description("入库")] ReceiveInStore = 0,
    [Description("出库")] SendOutStore = 1,
    [Description("盘点")] Check = 2,
    [Description("出库归还")] ReturnOutStore = 3,
    [Description("领料出库")] OutStoreMaterial = 4,
    [Description("领料归还")] ReturnOutStoreMaterial = 5,
    [Description("入库红冲")] InStoreReversal = 6,
    [Description("出库红冲")] OutStoreReversal = 7,
    [Description("转入")] TransferIn = 8,
    [Description("转出")] TransferOut = 9,
    [Description("初始化入库")] InitInStore = 10,
    [Description("救火车部件更换入库")] FireTruckPartReplaceInStore = 11,
    [Description("消耗类出库")] ConsumableOutStore = 12,

    /// <summary>
    /// ToString of an aliased value may return either name, but GetDescription still gives the same
    /// text because both names carry the same Description. OutStoreMaterial and
    /// ReturnOutStoreMaterial have no alias.
    /// </summary>
    [Description("入库")] 入库 = ReceiveInStore,
    [Description("出库")] 出库 = SendOutStore,
    [Description("盘点")] 盘点 = Check,
    [Description("出库归还")] 返库 = ReturnOutStore,
    [Description("入库红冲")] 入库红冲 = InStoreReversal,
    [Description("出库红冲")] 出库红冲 = OutStoreReversal,
    [Description("转入")] 转入 = TransferIn,
    [Description("转出")] 转出 = TransferOut,
    [Description("初始化入库")] 初始化入库 = InitInStore,
    [Description("救火车部件更换入库")] 救火车部件更换入库 = FireTruckPartReplaceInStore,
    [Description("消耗类出库")] 消耗类出库 = ConsumableOutStore,
}
