// Stands in for Jalrinix.AbpFlowable (the client of the Flowable process server, not rebuilt): no process runs here, so every list is empty.
using Jalrinix.AbpFlowable.ProcessInstances.Dtos;
using Jalrinix.AbpFlowable.ProcessTasks.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Jalrinix.AbpFlowable
{
    public class AbpFlowableApplicationModule : AbpModule
    {
    }
}

namespace Jalrinix.AbpFlowable.ProcessTasks.Dtos
{
    /// <summary>A task of a process instance (none exist here).</summary>
    public class ProcessTaskDto
    {
    }
}

namespace Jalrinix.AbpFlowable.ProcessInstances.Dtos
{
    public class GetAuditingProcessInstanceListDto
    {
        public string BusinessType { get; set; }

        public Guid UserId { get; set; }
    }

    public class ProcessTaskListResultDto
    {
        public List<ProcessTaskDto> Data { get; set; } = new();
    }
}

namespace Jalrinix.AbpFlowable.ProcessInstances
{
    public interface IProcessInstanceAppService
    {
        /// <summary>The tasks of the process started for the business id.</summary>
        Task<ProcessTaskListResultDto> GetProcessTaskList(string businessId);

        /// <summary>The business ids of the given type whose running process waits for the user's audit.</summary>
        Task<List<Guid>> GetAuditingBusinessIdListAsync(GetAuditingProcessInstanceListDto input);
    }

    public class ProcessInstanceAppService : IProcessInstanceAppService, ITransientDependency
    {
        public Task<ProcessTaskListResultDto> GetProcessTaskList(string businessId)
        {
            return Task.FromResult(new ProcessTaskListResultDto());
        }

        public Task<List<Guid>> GetAuditingBusinessIdListAsync(GetAuditingProcessInstanceListDto input)
        {
            return Task.FromResult(new List<Guid>());
        }
    }
}
