/*
 * Sorts form types into in-store, out-store, return and check groups, and from those groups
 * derives the stock direction, the submitted status, the title and the business link type.
 */
using System.ComponentModel;
using System.Reflection;
using Jalrinix.SparePartManagement.BusinessLinking;

namespace Jalrinix.SparePartManagement.StoreForms;

public static class StoreFormTypeExtensions
{
    public static bool IsCheckType(this StoreFormType type) => type == StoreFormType.Check;

    /// <summary>
    /// 入库类单据：库存增加到产品、库房、库位、生产日期对应的 SKU
    /// </summary>
    public static bool IsInStore(this StoreFormType type) => type is StoreFormType.ReceiveInStore or StoreFormType.InStoreReversal
        or StoreFormType.TransferIn or StoreFormType.InitInStore or StoreFormType.FireTruckPartReplaceInStore;

    /// <summary>
    /// 出库类单据（含出库归还）：按明细的 SKU 出入库
    /// </summary>
    public static bool IsOutStore(this StoreFormType type) => type is StoreFormType.SendOutStore or StoreFormType.OutStoreMaterial
        or StoreFormType.OutStoreReversal or StoreFormType.TransferOut or StoreFormType.ConsumableOutStore
        or StoreFormType.ReturnOutStore or StoreFormType.ReturnOutStoreMaterial;

    /// <summary>
    /// Return types are also listed by IsOutStore, yet GetStockDirection gives them +1. Check
    /// belongs to neither +1 group, so it gets -1.
    /// </summary>
    public static bool IsReturnType(this StoreFormType type) => type is StoreFormType.ReturnOutStore or StoreFormType.ReturnOutStoreMaterial;

    /// <summary>库存变化方向：1 增加，-1 减少</summary>
    public static int GetStockDirection(this StoreFormType type) => type.IsInStore() || type.IsReturnType() ? 1 : -1;

    public static string GetDescription(this StoreFormType type)
    {
        var field = typeof(StoreFormType).GetField(type.ToString());
        // Falls back to the member name when no Description is found.
        return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? type.ToString();
    }

    public static string GetStoreFormTitle(this StoreFormType type) => $"{type.GetDescription()}单";

    /// <summary>
    /// Example: TransferIn gives Received, TransferOut gives SendOut, and ReturnOutStoreMaterial
    /// gives Return.
    /// </summary>
    public static StoreFormStatus GetSubmittedStatus(this StoreFormType type) =>
        type.IsReturnType() ? StoreFormStatus.Return : type.GetStockDirection() < 0 ? StoreFormStatus.SendOut : StoreFormStatus.Received;

    /// <summary>
    /// Check is tested first and returns are tested before in-store, so return types map to
    /// ReturnStoreForm even though IsOutStore also lists them.
    /// </summary>
    public static BusinessLinkBusinessType ToBusinessLinkType(this StoreFormType type) =>
        type.IsCheckType() ? BusinessLinkBusinessType.CheckForm
        : type.IsReturnType() ? BusinessLinkBusinessType.ReturnStoreForm
        : type.IsInStore() ? BusinessLinkBusinessType.InStoreForm
        : BusinessLinkBusinessType.OutStoreForm;
}
