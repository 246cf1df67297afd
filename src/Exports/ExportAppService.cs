namespace Jalrinix.SparePartManagement.Exports;

/// <summary>Logger category of the export and statistic services.</summary>
public sealed class ExportAppService
{
}
