/*
 * Holds the settings payloads: general flags and store-box code parts, check-form automation
 * values, and one workflow setting per business. Each workflow subclass fixes its BusinessKey by
 * calling the abstract base through a primary constructor. SparePartWorkflowSettingsDto creates
 * all five sections, so none is null after construction.
 */
namespace Jalrinix.SparePartManagement.Settings;

public class SparePartSettingsDto
{
    public bool InStoreDirectIsEnabled { get; set; }
    public bool OutStoreDirectIsEnabled { get; set; }
    public string? StoreBoxCodePrefix { get; set; }
    public int StoreBoxCodeLength { get; set; }
    public string? StoreBoxCodeSuffix { get; set; }
    public string? StoreBoxCodeSeparator { get; set; }
}

public class CheckFormSettings
{
    public bool AutoGenerateForms { get; set; }
    public bool AutoSplitCheckForms { get; set; }
    public int AutoSplitBaseCount { get; set; }
}

public class SparePartWorkflowSettingsDto
{
    public Check Check { get; set; } = new();
    public Plan Plan { get; set; } = new();
    public Purchase Purchase { get; set; } = new();
    public Request Request { get; set; } = new();
    public Move Move { get; set; } = new();
}

/// <summary>
/// The workflow setting of one business; BusinessKey is the key of its workflow definition.
/// </summary>
public abstract class SparePartWorkflowSetting
{
    protected SparePartWorkflowSetting(string businessKey)
    {
        BusinessKey = businessKey;
    }

    /// <summary>
    /// BusinessKey has a public setter, so a deserialized or edited instance can carry a key other
    /// than the one its subclass passed in. WorkflowId stays null and IsEnabled stays false until
    /// they are set.
    /// </summary>
    public string BusinessKey { get; set; }
    public string? WorkflowId { get; set; }
    public bool IsEnabled { get; set; }
}

public class Check() : SparePartWorkflowSetting("SparePartManagement.Check");

public class Plan() : SparePartWorkflowSetting("SparePartManagement.Plan");

public class Purchase() : SparePartWorkflowSetting("SparePartManagement.Purchase");

public class Request() : SparePartWorkflowSetting("SparePartManagement.Request");

public class Move() : SparePartWorkflowSetting("SparePartManagement.Move");
