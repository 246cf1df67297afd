using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.StoreChecks;

public interface IStoreCheckPlanManager : IDomainService
{
    Task<StoreCheckPlan> CreateAsync(string name, DateTime dateBegin, DateTime? dateEnd, StoreCheckPlanType planType,
        string? cron, string? scheduleDisplay, int? periodDay, int? periodHour, List<Guid> items,
        bool auditCheckFormIsNecessary, string? workflowKey, string? description);

    Task<StoreCheckPlan> UpdateAsync(Guid id, string name, DateTime dateBegin, DateTime? dateEnd,
        StoreCheckPlanType planType, string? cron, string? scheduleDisplay, int? periodDay, int? periodHour,
        List<Guid> items, bool auditCheckFormIsNecessary, string? workflowKey, string? description,
        string? concurrencyStamp);

    /// <summary>
    /// Starts the plan and makes a check job for each of its rooms.
    /// </summary>
    Task PublishAsync(Guid id);

    /// <summary>
    /// Stops the plan; <paramref name="cancelAllJob"/> also cancels its unfinished jobs.
    /// </summary>
    Task StopAsync(Guid id, bool cancelAllJob);
}
