/*
 * Names of the module's settings, each under the "SparePartManagement" prefix.
 */
namespace Jalrinix.SparePartManagement.Settings;

public static class SparePartManagementSettings
{
    /// <summary>
    /// Shared by every name, including the nested check-form names.
    /// </summary>
    private const string Prefix = "SparePartManagement";

    /// <summary>
    /// 入库单可不经申请单直接入库
    /// </summary>
    public const string InStoreDirectIsEnabled = Prefix + ".InStoreDirectIsEnabled";

    /// <summary>
    /// 出库单可不经申请单直接出库
    /// </summary>
    public const string OutStoreDirectIsEnabled = Prefix + ".OutStoreDirectIsEnabled";

    /// <summary>
    /// These four feed StoreBoxManager.GetNextCodeAsync.
    /// </summary>
    public const string StoreBoxCodePrefix = Prefix + ".StoreBoxCodePrefix";
    public const string StoreBoxCodeLength = Prefix + ".StoreBoxCodeLength";
    public const string StoreBoxCodeSuffix = Prefix + ".StoreBoxCodeSuffix";
    public const string StoreBoxCodeSeparator = Prefix + ".StoreBoxCodeSeparator";

    /// <summary>
    /// Nested names carry an extra ".CheckForms" segment.
    /// </summary>
    public static class CheckForms
    {
        public const string AutoGenerateForms = Prefix + ".CheckForms.AutoGenerateForms";
        public const string AutoSplitCheckForms = Prefix + ".CheckForms.AutoSplitCheckForms";
        public const string AutoSplitCheckFormsBaseCount = Prefix + ".CheckForms.AutoSplitCheckFormsBaseCount";
    }
}
