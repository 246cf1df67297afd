/*
 * Checks spare-part settings through the settings app service: the defaults come back first, then
 * an update is read back and shapes the next store-box code. It also checks that the six
 * spare-part workflows are defined disabled, and that the workflow settings decide which of them
 * the workflow definition manager reports as enabled. Both tests change shared settings and assert
 * on exact values, so each test reads back its own writes right after making them.
 */
using Jalrinix.Basals.Workflows;
using Jalrinix.SparePartManagement.Settings;
using Jalrinix.SparePartManagement.StoreBoxes;
using Jalrinix.SparePartManagement.StoreBoxes.Dtos;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalrinix.SparePartManagement.MasterData;

/// <summary>
/// A class of its own (own host and setting store), as these tests change the settings.
/// </summary>
public class SparePartSettingsTests(SparePartManagementTestFixture fixture) : SparePartManagementTestBase(fixture)
{
    [Fact]
    public async Task Settings_have_defaults_and_are_updated_and_read_back()
    {
        // Nothing has been written yet, so every value read here is the setting's default.
        var settings = await CallAsync<SparePartSettingsAppService, SparePartSettingsDto>(s => s.GetAsync());
        // The suffix is coalesced to "" so that a null or an empty default both pass.
        Assert.Equal((false, false, "SB", 6, "", "-"), (settings.InStoreDirectIsEnabled, settings.OutStoreDirectIsEnabled,
            settings.StoreBoxCodePrefix, settings.StoreBoxCodeLength, settings.StoreBoxCodeSuffix ?? "", settings.StoreBoxCodeSeparator));
        var checkForms = await CallAsync<SparePartSettingsAppService, CheckFormSettings>(s => s.GetCheckFormSettingsAsync());
        Assert.Equal((false, false, 100), (checkForms.AutoGenerateForms, checkForms.AutoSplitCheckForms, checkForms.AutoSplitBaseCount));

        // OutStoreDirectIsEnabled is left unset here, so it is saved as false and the read-back
        // below expects false.
        await CallAsync<SparePartSettingsAppService>(s => s.UpdateAsync(new SparePartSettingsDto
        {
            InStoreDirectIsEnabled = true, StoreBoxCodePrefix = "K", StoreBoxCodeLength = 3, StoreBoxCodeSuffix = "Z", StoreBoxCodeSeparator = "/"
        }));
        settings = await CallAsync<SparePartSettingsAppService, SparePartSettingsDto>(s => s.GetAsync());
        Assert.Equal((true, false, "K", 3, "Z", "/"), (settings.InStoreDirectIsEnabled, settings.OutStoreDirectIsEnabled,
            settings.StoreBoxCodePrefix, settings.StoreBoxCodeLength, settings.StoreBoxCodeSuffix, settings.StoreBoxCodeSeparator));
        // An empty create input leaves the code to the settings: prefix K, a number padded to
        // length 3 (001) and suffix Z, joined by the separator "/".
        var box = await CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.CreateAsync(new CreateUpdateStoreBoxDto()));
        Assert.Equal("K/001/Z", box.Code);

        // AutoSplitCheckForms is not set, so it is saved as false while the other two values
        // change.
        await CallAsync<SparePartSettingsAppService>(s => s.CheckFormSettingsAsync(new CheckFormSettings { AutoGenerateForms = true, AutoSplitBaseCount = 7 }));
        checkForms = await CallAsync<SparePartSettingsAppService, CheckFormSettings>(s => s.GetCheckFormSettingsAsync());
        Assert.Equal((true, false, 7), (checkForms.AutoGenerateForms, checkForms.AutoSplitCheckForms, checkForms.AutoSplitBaseCount));
    }

    [Fact]
    public async Task Workflows_are_defined_disabled_and_enabled_through_the_settings()
    {
        // Builds the six business keys, for example "SparePartManagement.Check".
        var keys = new[] { "Check", "Request", "Plan", "Purchase", "Move", "Scrap" }.Select(x => "SparePartManagement." + x).ToList();
        // Resolves the manager straight from the container inside a unit of work, outside any app
        // service.
        var definitions = await WithUnitOfWorkAsync(sp => Task.FromResult(sp.GetRequiredService<IWorkflowDefinitionManager>().GetAll()));
        // Single fails if a key has no definition or more than one, so this also checks that each
        // workflow is defined exactly once.
        Assert.All(keys, key => Assert.False(definitions.Single(x => x.BusinessKey == key).IsEnabled));

        // Move gets a workflow id but keeps IsEnabled false, so it stays disabled; the workflows
        // not listed are not set at all.
        await CallAsync<SparePartSettingsAppService>(s => s.WorkflowSettingAsync(new SparePartWorkflowSettingsDto
        {
            Check = new Check { WorkflowId = "wf-check", IsEnabled = true }, Move = new Move { WorkflowId = "wf-move" }
        }));
        var read = await CallAsync<SparePartSettingsAppService, SparePartWorkflowSettingsDto>(s => s.WorkflowSettingAsync());
        Assert.Equal(("wf-check", true, "wf-move", false), (read.Check.WorkflowId, read.Check.IsEnabled, read.Move.WorkflowId, read.Move.IsEnabled));

        var enabled = await WithUnitOfWorkAsync(async sp =>
        {
            var manager = sp.GetRequiredService<IWorkflowDefinitionManager>();
            // keys[0] is Check, enabled above; keys[1] is Request, never set, so the expected pair
            // is (true, false).
            return (await manager.IsEnabledAsync(keys[0]), await manager.IsEnabledAsync(keys[1]));
        });
        Assert.Equal((true, false), enabled);
    }
}
