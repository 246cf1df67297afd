namespace Jalrinix.SparePartManagement.Exports;

/// <summary>
/// Logger category of the export and statistic services (StoreStatisticAppService logs under it).
/// </summary>
public sealed class ExportAppService
{
}
