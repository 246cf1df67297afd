/*
 * Declares two export calls for the hazardous-goods ledger. Each takes a filter DTO and a token
 * string and returns a string. One call filters by factory ids only; the other filters by store
 * ids and factory ids.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.Exports;

/// <summary>
/// 危化品台账导出
/// </summary>
public interface IDangerousExportAppService : IApplicationService
{
    Task<string> ExportDanger(DangerousProductExportADto dto, string token);

    Task<string> ExportChemistry(DangerousProductExportDto dto, string token);
}

/// <summary>按工厂导出</summary>
public class DangerousProductExportADto
{
    public List<Guid> FactoryIds { get; set; } = new();
}

/// <summary>按库房导出；Stores 为空时导出全部库房</summary>
public class DangerousProductExportDto
{
    /// <summary>
    /// Unlike FactoryIds, this list has no initializer, so it is null unless the caller sets it.
    /// </summary>
    public List<Guid> Stores { get; set; }

    public List<Guid> FactoryIds { get; set; } = new();
}
