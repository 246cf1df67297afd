// Stands in for Jalrinix.Basals.Workflows: workflow definitions from every provider, and the per-tenant workflow settings (kept in memory).
using System.Collections.Concurrent;
using Jalrinix.Basals.Workflows.Dtos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.Basals.Workflows
{
    public class BasalsWorkflowsModule : AbpModule
    {
        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            // Every provider class registered by any module (as itself, by convention), whatever interfaces it exposes.
            var providers = context.Services
                .Where(x => !x.IsKeyedService && x.ServiceType.IsClass && typeof(IWorkflowDefinitionProvider).IsAssignableFrom(x.ServiceType))
                .Select(x => x.ServiceType).Distinct().ToList();
            context.Services.Configure<WorkflowDefinitionOptions>(options => options.Providers.AddRange(providers));
        }
    }

    public class WorkflowDefinitionOptions
    {
        public List<Type> Providers { get; } = new();
    }

    public interface IWorkflowDefinitionProvider
    {
        void Define(WorkflowDefinitionContext context);
    }

    public class WorkflowDefinitionContext
    {
        public Dictionary<string, WorkflowDefinitionGroup> Groups { get; } = new();

        public WorkflowDefinitionGroup GetOrAdd(string name, string displayName)
        {
            if (!Groups.TryGetValue(name, out var group))
            {
                Groups[name] = group = new WorkflowDefinitionGroup(name, displayName);
            }

            return group;
        }
    }

    public class WorkflowDefinitionGroup(string name, string displayName)
    {
        public string Name { get; } = name;

        public string DisplayName { get; } = displayName;

        public List<WorkflowDefinition> Definitions { get; } = new();

        /// <summary>Adds the definition to the group and returns it.</summary>
        public WorkflowDefinition Define(WorkflowDefinition definition)
        {
            Definitions.Add(definition);
            return definition;
        }
    }

    public class WorkflowDefinition
    {
        public string BusinessKey { get; set; }

        public string BusinessName { get; set; }

        /// <summary>Whether the workflow is on while no setting says otherwise.</summary>
        public bool IsEnabled { get; set; }

        public List<WorkflowDefinition> Children { get; } = new();

        /// <summary>Adds the definition below this one and returns it.</summary>
        public WorkflowDefinition Define(WorkflowDefinition child)
        {
            Children.Add(child);
            return child;
        }
    }

    public interface IWorkflowDefinitionManager
    {
        /// <summary>Every definition of every provider, at any depth.</summary>
        List<WorkflowDefinition> GetAll();

        /// <summary>The current tenant's setting of the business key, else the definition's default (false when unknown).</summary>
        Task<bool> IsEnabledAsync(string businessKey);
    }

    public class WorkflowDefinitionManager(
        IOptions<WorkflowDefinitionOptions> options,
        IServiceProvider serviceProvider,
        IWorkflowSettingAppService workflowSettingAppService,
        ICurrentTenant currentTenant) : IWorkflowDefinitionManager, ITransientDependency
    {
        public List<WorkflowDefinition> GetAll()
        {
            var context = new WorkflowDefinitionContext();
            foreach (var provider in options.Value.Providers)
            {
                ((IWorkflowDefinitionProvider)serviceProvider.GetRequiredService(provider)).Define(context);
            }

            return Flatten(context.Groups.Values.SelectMany(x => x.Definitions)).ToList();
        }

        public async Task<bool> IsEnabledAsync(string businessKey)
        {
            var setting = await workflowSettingAppService.GetAsync(new GetWorkflowInput { BusinessKey = businessKey, TenantId = currentTenant.Id });
            return setting?.IsEnabled ?? GetAll().FirstOrDefault(x => x.BusinessKey == businessKey)?.IsEnabled ?? false;
        }

        private static IEnumerable<WorkflowDefinition> Flatten(IEnumerable<WorkflowDefinition> definitions)
        {
            return definitions.SelectMany(x => Flatten(x.Children).Prepend(x));
        }
    }

    public interface IWorkflowSettingAppService
    {
        /// <summary>Stores each setting for the current tenant, replacing the one of the same business key.</summary>
        Task UpdateByBusinessAsync(UpdateByBusinessDto input);

        /// <summary>The stored setting of the tenant and business key; null if none.</summary>
        Task<WorkflowSettingDto?> GetAsync(GetWorkflowInput input);
    }

    public class WorkflowSettingStore : ISingletonDependency
    {
        public ConcurrentDictionary<(Guid? TenantId, string BusinessKey), WorkflowSettingDto> Settings { get; } = new();
    }

    public class WorkflowSettingAppService(WorkflowSettingStore store, ICurrentTenant currentTenant) : IWorkflowSettingAppService, ITransientDependency
    {
        public Task UpdateByBusinessAsync(UpdateByBusinessDto input)
        {
            foreach (var setting in input.Settings)
            {
                store.Settings[(currentTenant.Id, setting.BusinessKey)] = new WorkflowSettingDto
                {
                    BusinessKey = setting.BusinessKey,
                    WorkflowId = setting.WorkflowId,
                    IsEnabled = setting.IsEnabled
                };
            }

            return Task.CompletedTask;
        }

        public Task<WorkflowSettingDto?> GetAsync(GetWorkflowInput input)
        {
            return Task.FromResult(store.Settings.GetValueOrDefault((input.TenantId, input.BusinessKey)));
        }
    }
}

namespace Jalrinix.Basals.Workflows.Dtos
{
    public class CreateUpdateWorkflowSettingDto
    {
        public string BusinessKey { get; set; }

        public string? WorkflowId { get; set; }

        public bool IsEnabled { get; set; }
    }

    public class WorkflowSettingDto : CreateUpdateWorkflowSettingDto
    {
    }

    public class UpdateByBusinessDto
    {
        public List<CreateUpdateWorkflowSettingDto> Settings { get; set; } = new();
    }

    public class GetWorkflowInput
    {
        public string BusinessKey { get; set; }

        public Guid? TenantId { get; set; }
    }
}

namespace Jalrinix.Basals.Workflows.Workflows
{
    /// <summary>Workflow utilities; injected by the hazardous-goods export, which calls none.</summary>
    public class FlowUtil : ITransientDependency
    {
    }
}
