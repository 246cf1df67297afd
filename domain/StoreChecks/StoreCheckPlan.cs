using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.StoreChecks;

/// <summary>
/// A stock-check plan (盘点计划): when published it makes a check job for each of its rooms.
/// </summary>
public class StoreCheckPlan : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    public virtual string Name { get; set; }

    public virtual DateTime DateBegin { get; set; }

    public virtual DateTime? DateEnd { get; set; }

    public virtual StoreCheckPlanType PlanType { get; set; }

    public virtual string? Cron { get; set; }

    public virtual string? ScheduleDisplay { get; set; }

    public virtual int? PeriodDay { get; set; }

    public virtual int? PeriodHour { get; set; }

    /// <summary>
    /// The ids of the store rooms to check.
    /// </summary>
    public virtual List<Guid> Items { get; set; } = new();

    public virtual bool AuditCheckFormIsNecessary { get; set; }

    public virtual string? WorkflowKey { get; set; }

    public virtual string? Description { get; set; }

    public virtual StoreCheckPlanStatus Status { get; protected set; }

    protected StoreCheckPlan()
    {
    }

    public StoreCheckPlan(Guid id, string name, DateTime dateBegin, Guid? tenantId = null) : base(id)
    {
        Name = name;
        DateBegin = dateBegin;
        TenantId = tenantId;
        Status = StoreCheckPlanStatus.ToBePublish;
    }

    public virtual void SetStatus(StoreCheckPlanStatus status)
    {
        Status = status;
    }

    /// <summary>
    /// The end of a job that starts at <paramref name="begin"/>: begin plus the period, else the
    /// plan's end.
    /// </summary>
    public virtual DateTime? GetJobEnd(DateTime begin)
    {
        if (PlanType == StoreCheckPlanType.Period && (PeriodDay > 0 || PeriodHour > 0))
            return begin.AddDays(PeriodDay ?? 0).AddHours(PeriodHour ?? 0);
        return DateEnd;
    }
}
