/*
 * Defines the check-job read model with an optional plan and room, its paged filter with date
 * ranges, status and an expiry flag, an export input and row, and the cancel input. DateBegin is
 * always present on a job, while DateEnd may be null.
 */
using System;
using Jalrinix.SparePartManagement.StoreChecks;
using Jalrinix.SparePartManagement.StoreRooms;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.StoreCheckJobs;

public class StoreCheckJobDto : FullAuditedEntityDto<Guid>
{
    public string Title { get; set; }
    public Guid? PlanId { get; set; }
    public StoreCheckPlanDto? Plan { get; set; }
    public Guid? RoomId { get; set; }
    public StoreRoomDto? Room { get; set; }
    public DateTime DateBegin { get; set; }
    public DateTime? DateEnd { get; set; }
    public StoreCheckJobStatus Status { get; set; }
    public string? Remark { get; set; }
}

public class GetStoreCheckJobsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public Guid? PlanId { get; set; }
    public Guid? RoomId { get; set; }
    public DateTime? DateBeginMin { get; set; }
    public DateTime? DateBeginMax { get; set; }
    public DateTime? DateEndMin { get; set; }
    public DateTime? DateEndMax { get; set; }
    public StoreCheckJobStatus? Status { get; set; }
    /// <summary>
    /// Jobs whose end has passed while not finished or cancelled (true), or the others (false).
    /// </summary>
    public bool? Expired { get; set; }
}

/// <summary>
/// Repeats the list filter without Expired and without paging or sorting, since it does not inherit
/// GetStoreCheckJobsInput.
/// </summary>
public class StoreCheckJobExcelDownloadDto
{
    public string DownloadToken { get; set; }
    public string? FilterText { get; set; }
    public Guid? PlanId { get; set; }
    public Guid? RoomId { get; set; }
    public DateTime? DateBeginMin { get; set; }
    public DateTime? DateBeginMax { get; set; }
    public DateTime? DateEndMin { get; set; }
    public DateTime? DateEndMax { get; set; }
    public StoreCheckJobStatus? Status { get; set; }
}

/// <summary>
/// Export row: the job's own fields, with no ids, plan or room.
/// </summary>
public class StoreCheckJobExcelDto
{
    public string Title { get; set; }
    public DateTime DateBegin { get; set; }
    public DateTime? DateEnd { get; set; }
    public StoreCheckJobStatus Status { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// JobId is required and Remark is optional.
/// </summary>
public class CancellJobInput
{
    public Guid JobId { get; set; }
    public string? Remark { get; set; }
}
