/*
 * Aggregate for one room's check job made by a plan: its title, period, status and remark.
 * StoreCheckPlanManager creates jobs when a plan is published, and StoreCheckFormManager and
 * StoreCheckJobManager change their status.
 */
using System;
using Jalrinix.SparePartManagement.StoreChecks;
using Jalrinix.SparePartManagement.StoreRooms;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.StoreCheckJobs;

/// <summary>
/// A check job (盘点任务) that a published plan made for one of its rooms; counted through check
/// forms.
/// </summary>
public class StoreCheckJob : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    public virtual string Title { get; set; }

    public virtual Guid? PlanId { get; protected set; }

    public virtual StoreCheckPlan? Plan { get; protected set; }

    public virtual Guid? RoomId { get; protected set; }

    public virtual StoreRoom? Room { get; protected set; }

    public virtual DateTime DateBegin { get; set; }

    /// <summary>
    /// Null when the plan has no end and no usable period.
    /// </summary>
    public virtual DateTime? DateEnd { get; set; }

    public virtual StoreCheckJobStatus Status { get; set; }

    public virtual string? Remark { get; set; }

    protected StoreCheckJob()
    {
    }

    /// <summary>
    /// A new job always starts in ToBeStarted, whatever its dates are.
    /// </summary>
    public StoreCheckJob(Guid id, string title, Guid? planId, Guid? roomId, DateTime dateBegin, DateTime? dateEnd,
        Guid? tenantId = null) : base(id)
    {
        Title = title;
        PlanId = planId;
        RoomId = roomId;
        DateBegin = dateBegin;
        DateEnd = dateEnd;
        TenantId = tenantId;
        Status = StoreCheckJobStatus.ToBeStarted;
    }

    /// <summary>
    /// Overwrites any earlier remark. The job's forms are not touched here;
    /// StoreCheckJobManager.CancelAsync cancels them too.
    /// </summary>
    public virtual void Cancel(string? remark)
    {
        Status = StoreCheckJobStatus.Canceled;
        Remark = remark;
    }
}
