/*
 * Registers the module's settings and their defaults. With these defaults a new box code has the
 * form "SB-000001": prefix, separator, six-digit number and no suffix. Direct in and out storage
 * and the automatic check-form generation and splitting are off.
 */
using Volo.Abp.Settings;

namespace Jalrinix.SparePartManagement.Settings;

public class SparePartManagementSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        // Values are strings; StoreBoxManager parses the length and treats text that is not a
        // number as no padding.
        context.Add(
            new SettingDefinition(SparePartManagementSettings.InStoreDirectIsEnabled, "False"),
            new SettingDefinition(SparePartManagementSettings.OutStoreDirectIsEnabled, "False"),
            new SettingDefinition(SparePartManagementSettings.StoreBoxCodePrefix, "SB"),
            new SettingDefinition(SparePartManagementSettings.StoreBoxCodeLength, "6"),
            new SettingDefinition(SparePartManagementSettings.StoreBoxCodeSuffix, ""),
            new SettingDefinition(SparePartManagementSettings.StoreBoxCodeSeparator, "-"),
            new SettingDefinition(SparePartManagementSettings.CheckForms.AutoGenerateForms, "False"),
            new SettingDefinition(SparePartManagementSettings.CheckForms.AutoSplitCheckForms, "False"),
            new SettingDefinition(SparePartManagementSettings.CheckForms.AutoSplitCheckFormsBaseCount, "100")
        );
    }
}
