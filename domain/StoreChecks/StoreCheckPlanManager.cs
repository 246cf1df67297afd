/*
 * Domain service for check plans. It creates and updates plans through one shared setter, and
 * publishing turns a plan into one check job per room. Stopping can cancel the plan's open jobs,
 * and each one goes through the job manager so that its open forms are cancelled too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.StoreCheckJobs;
using Jalrinix.SparePartManagement.StoreRooms;
using Volo.Abp;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.StoreChecks;

public class StoreCheckPlanManager(
    IStoreCheckPlanRepository storeCheckPlanRepository,
    IStoreCheckJobRepository storeCheckJobRepository,
    IStoreRoomRepository storeRoomRepository,
    IStoreCheckJobManager storeCheckJobManager) : DomainService, IStoreCheckPlanManager
{
    public virtual async Task<StoreCheckPlan> CreateAsync(string name, DateTime dateBegin, DateTime? dateEnd,
        StoreCheckPlanType planType, string? cron, string? scheduleDisplay, int? periodDay, int? periodHour,
        List<Guid> items, bool auditCheckFormIsNecessary, string? workflowKey, string? description)
    {
        // A new plan starts in ToBePublish.
        var plan = new StoreCheckPlan(GuidGenerator.Create(), name, dateBegin, CurrentTenant.Id);
        Set(plan, name, dateBegin, dateEnd, planType, cron, scheduleDisplay, periodDay, periodHour, items,
            auditCheckFormIsNecessary, workflowKey, description);
        // autoSave saves the plan at once rather than when the unit of work ends.
        return await storeCheckPlanRepository.InsertAsync(plan, autoSave: true).ConfigureAwait(false);
    }

    public virtual async Task<StoreCheckPlan> UpdateAsync(Guid id, string name, DateTime dateBegin,
        DateTime? dateEnd, StoreCheckPlanType planType, string? cron, string? scheduleDisplay, int? periodDay,
        int? periodHour, List<Guid> items, bool auditCheckFormIsNecessary, string? workflowKey,
        string? description, string? concurrencyStamp)
    {
        var plan = await storeCheckPlanRepository.GetAsync(id).ConfigureAwait(false);
        // The caller's stamp replaces the loaded one, so ABP's optimistic concurrency check
        // compares against the version the caller read.
        plan.ConcurrencyStamp = concurrencyStamp;
        Set(plan, name, dateBegin, dateEnd, planType, cron, scheduleDisplay, periodDay, periodHour, items,
            auditCheckFormIsNecessary, workflowKey, description);
        return await storeCheckPlanRepository.UpdateAsync(plan).ConfigureAwait(false);
    }

    public virtual async Task PublishAsync(Guid id)
    {
        var plan = await storeCheckPlanRepository.GetAsync(id).ConfigureAwait(false);
        // Only a plan that is already Started is refused. A stopped plan can be published again,
        // and then it makes a new set of jobs.
        if (plan.Status == StoreCheckPlanStatus.Started)
            throw new UserFriendlyException("盘点计划已经启动！");
        plan.SetStatus(StoreCheckPlanStatus.Started);

        // Jobs start at the plan's begin or now, whichever is later. For example, a plan that
        // began earlier gets jobs starting now.
        var begin = plan.DateBegin > Clock.Now ? plan.DateBegin : Clock.Now;
        // Room ids that match no room are skipped. A room listed twice still gets one job, because
        // the query returns each room once.
        var rooms = await storeRoomRepository.GetListAsync(x => plan.Items.Contains(x.Id)).ConfigureAwait(false);
        foreach (var room in rooms.OrderBy(x => plan.Items.IndexOf(x.Id)))
        {
            // The title is "<plan name>-<room name>". With PlanType Period and PeriodDay 7, the
            // job ends 7 days after begin; otherwise it ends at the plan's DateEnd.
            await storeCheckJobRepository.InsertAsync(new StoreCheckJob(GuidGenerator.Create(),
                $"{plan.Name}-{room.Name}", plan.Id, room.Id, begin, plan.GetJobEnd(begin), plan.TenantId))
                .ConfigureAwait(false);
        }

        await storeCheckPlanRepository.UpdateAsync(plan).ConfigureAwait(false);
    }

    public virtual async Task StopAsync(Guid id, bool cancelAllJob)
    {
        var plan = await storeCheckPlanRepository.GetAsync(id).ConfigureAwait(false);
        // The plan is set to Stopped whatever its status was.
        plan.SetStatus(StoreCheckPlanStatus.Stopped);
        if (cancelAllJob)
        {
            var jobs = await storeCheckJobRepository.GetListAsync(x => x.PlanId == id &&
                    x.Status != StoreCheckJobStatus.Finished && x.Status != StoreCheckJobStatus.Canceled)
                .ConfigureAwait(false);
            // Each job goes through the job manager, so its forms that are not Finished or
            // Canceled are cancelled as well.
            foreach (var job in jobs) await storeCheckJobManager.CancelAsync(job, "盘点计划已停止").ConfigureAwait(false);
        }

        await storeCheckPlanRepository.UpdateAsync(plan).ConfigureAwait(false);
    }

    private static void Set(StoreCheckPlan plan, string name, DateTime dateBegin, DateTime? dateEnd,
        StoreCheckPlanType planType, string? cron, string? scheduleDisplay, int? periodDay, int? periodHour,
        List<Guid> items, bool auditCheckFormIsNecessary, string? workflowKey, string? description)
    {
        plan.Name = name;
        plan.DateBegin = dateBegin;
        plan.DateEnd = dateEnd;
        plan.PlanType = planType;
        plan.Cron = cron;
        plan.ScheduleDisplay = scheduleDisplay;
        plan.PeriodDay = periodDay;
        plan.PeriodHour = periodHour;
        // A null list becomes an empty one, so publishing that plan makes no jobs.
        plan.Items = items ?? new List<Guid>();
        plan.AuditCheckFormIsNecessary = auditCheckFormIsNecessary;
        plan.WorkflowKey = workflowKey;
        plan.Description = description;
    }
}
