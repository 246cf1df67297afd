/*
 * Defines the check-plan shapes: the read model, a shared edit base with create and update inputs,
 * the list filter with its export variant and row, and the stop input. The schedule consists of
 * PlanType plus optional cron text, display text and day and hour periods. The read model and the
 * update input both carry a ConcurrencyStamp, so a caller can send back the stamp it read; the
 * create input has none.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.StoreChecks;

public class StoreCheckPlanDto : FullAuditedEntityDto<Guid>, IHasConcurrencyStamp
{
    public string Name { get; set; }
    public DateTime DateBegin { get; set; }
    public DateTime? DateEnd { get; set; }
    public StoreCheckPlanType PlanType { get; set; }
    public string? Cron { get; set; }
    public string? ScheduleDisplay { get; set; }
    public int? PeriodDay { get; set; }
    public int? PeriodHour { get; set; }
    /// <summary>
    /// The ids of the store rooms to check.
    /// </summary>
    public List<Guid> Items { get; set; } = new();
    public bool AuditCheckFormIsNecessary { get; set; }
    public string? WorkflowKey { get; set; }
    public string? Description { get; set; }
    public StoreCheckPlanStatus Status { get; set; }
    public string ConcurrencyStamp { get; set; }
}

public abstract class StoreCheckPlanEditDto
{
    /// <summary>
    /// ABP's input validation applies [Required], which rejects a null, empty or whitespace-only
    /// Name before the service runs.
    /// </summary>
    [Required]
    public string Name { get; set; }
    public DateTime DateBegin { get; set; }
    public DateTime? DateEnd { get; set; }
    public StoreCheckPlanType PlanType { get; set; }
    public string? Cron { get; set; }
    public string? ScheduleDisplay { get; set; }
    public int? PeriodDay { get; set; }
    public int? PeriodHour { get; set; }
    /// <summary>
    /// Defaults to an empty list, so an omitted room list binds as empty rather than null.
    /// </summary>
    public List<Guid> Items { get; set; } = new();
    public bool AuditCheckFormIsNecessary { get; set; }
    public string? WorkflowKey { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// StartNow is a plain bool and binds false when omitted.
/// </summary>
public class StoreCheckPlanCreateDto : StoreCheckPlanEditDto
{
    /// <summary>
    /// Publish the plan at once.
    /// </summary>
    public bool StartNow { get; set; }
}

public class StoreCheckPlanUpdateDto : StoreCheckPlanEditDto, IHasConcurrencyStamp
{
    public string ConcurrencyStamp { get; set; }
}

public class GetStoreCheckPlansInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public DateTime? DateBeginMin { get; set; }
    public DateTime? DateBeginMax { get; set; }
    public StoreCheckPlanType? PlanType { get; set; }
    public StoreCheckPlanStatus? Status { get; set; }
}

/// <summary>
/// Inherits every list filter plus the paging and sorting fields, and adds only the token.
/// </summary>
public class StoreCheckPlanExcelDownloadDto : GetStoreCheckPlansInput
{
    public string DownloadToken { get; set; }
}

/// <summary>
/// Export row: of the schedule fields it keeps only PlanType and ScheduleDisplay.
/// </summary>
public class StoreCheckPlanExcelDto
{
    public string Name { get; set; }
    public DateTime DateBegin { get; set; }
    public DateTime? DateEnd { get; set; }
    public StoreCheckPlanType PlanType { get; set; }
    public string? ScheduleDisplay { get; set; }
    public StoreCheckPlanStatus Status { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// CancellAllJob is a plain bool and binds false when omitted.
/// </summary>
public class StoreCheckPlanStopInput
{
    public Guid Id { get; set; }
    /// <summary>
    /// Also cancel the plan's unfinished jobs.
    /// </summary>
    public bool CancellAllJob { get; set; }
}
