using System.ComponentModel;

namespace Jalrinix.SparePartManagement.StoreChecks;

/// <summary>
/// How often a plan makes its jobs: once, every PeriodDay days and PeriodHour hours, or by Cron.
/// </summary>
public enum StoreCheckPlanType
{
    [Description("单次")] Once = 0,
    [Description("周期")] Period = 1,
    [Description("定时")] Cron = 2
}
