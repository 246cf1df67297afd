/*
 * Reads and writes per-tenant spare-part settings through ABP's setting manager, and reads and
 * writes workflow bindings through a workflow setting service. Settings are stored as strings:
 * booleans and integers are written with ToString and parsed back with Convert, so each getter
 * pairs with the setter that uses the same keys. GetAsync and UpdateAsync share six keys.
 * GetCheckFormSettingsAsync and CheckFormSettingsAsync share three check-form keys. The workflow
 * overloads send all five business entries in a single update call, but read them back with five
 * separate queries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.SettingManagement;
using Jalrinix.Basals.Workflows;
using Jalrinix.Basals.Workflows.Dtos;

namespace Jalrinix.SparePartManagement.Settings;

/// <summary>
/// Every method requires an authenticated caller; no named permission is checked here.
/// </summary>
[Authorize]
public class SparePartSettingsAppService : SparePartManagementAppService, ISparePartSettingsAppService
{
    /// <summary>
    /// Every read and write through this manager targets the current tenant's values.
    /// </summary>
    private readonly ISettingManager _settingManager;
    public SparePartSettingsAppService(
        ISettingManager settingManager)
    {
        _settingManager = settingManager;
    }

    /// <summary>
    /// 获取
    /// </summary>
    public async Task<SparePartSettingsDto> GetAsync()
    {
        // Convert.ToBoolean(null) gives false and Convert.ToInt32(null) gives 0, so an unset key
        // reads as false or 0, while the string keys stay null. A stored value that cannot be
        // parsed, such as "abc" for the length, throws FormatException.
        return new SparePartSettingsDto
        {
            InStoreDirectIsEnabled = Convert.ToBoolean(await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.InStoreDirectIsEnabled")),
            OutStoreDirectIsEnabled = Convert.ToBoolean(await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.OutStoreDirectIsEnabled")),
            StoreBoxCodePrefix = await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.StoreBoxCodePrefix"),
            StoreBoxCodeLength = Convert.ToInt32(await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.StoreBoxCodeLength")),
            StoreBoxCodeSuffix = await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.StoreBoxCodeSuffix"),
            StoreBoxCodeSeparator = await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.StoreBoxCodeSeparator")
                     
        };
    }

    /// <summary>
    /// check表单参数
    /// </summary>
    public async Task<CheckFormSettings> GetCheckFormSettingsAsync()
    {
        // Unlike GetAsync, an unset key falls back to an explicit default. With nothing stored,
        // this returns false, false and a base count of 100.
        return new CheckFormSettings
        {
            AutoGenerateForms = Convert.ToBoolean(await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.CheckForms.AutoGenerateForms") ?? "False"),
            AutoSplitCheckForms = Convert.ToBoolean(await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.CheckForms.AutoSplitCheckForms") ?? "False"),
            AutoSplitBaseCount = Convert.ToInt32(await _settingManager.GetOrNullForCurrentTenantAsync("SparePartManagement.CheckForms.AutoSplitCheckFormsBaseCount") ?? "100"),
        };
    }

    /// <summary>
    /// check表单参数配置
    /// </summary>
    public async Task CheckFormSettingsAsync(CheckFormSettings input)
    {
        // bool.ToString writes "True" or "False", which Convert.ToBoolean in the getter parses
        // back.
        await _settingManager.SetForCurrentTenantAsync("SparePartManagement.CheckForms.AutoGenerateForms", input.AutoGenerateForms.ToString()).ConfigureAwait(false);
        await _settingManager.SetForCurrentTenantAsync("SparePartManagement.CheckForms.AutoSplitCheckForms", input.AutoSplitCheckForms.ToString()).ConfigureAwait(false);
        // The count is stored as its decimal string, for example 250 becomes "250", and
        // Convert.ToInt32 reads it back.
        await _settingManager.SetForCurrentTenantAsync("SparePartManagement.CheckForms.AutoSplitCheckFormsBaseCount", input.AutoSplitBaseCount.ToString()).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the same six keys that GetAsync reads. String fields are stored exactly as given, and
    /// GetAsync returns a stored null as null.
    /// </summary>
    public async Task UpdateAsync(SparePartSettingsDto input )
    {
        await _settingManager.SetForCurrentTenantAsync("SparePartManagement.InStoreDirectIsEnabled", input.InStoreDirectIsEnabled.ToString()).ConfigureAwait(false);
        await _settingManager.SetForCurrentTenantAsync("SparePartManagement.OutStoreDirectIsEnabled", input.OutStoreDirectIsEnabled.ToString()).ConfigureAwait(false);
        await _settingManager.SetForCurrentTenantAsync("SparePartManagement.StoreBoxCodePrefix", input.StoreBoxCodePrefix).ConfigureAwait(false);
        await _settingManager.SetForCurrentTenantAsync("SparePartManagement.StoreBoxCodeLength", input.StoreBoxCodeLength.ToString()).ConfigureAwait(false);
        await _settingManager.SetForCurrentTenantAsync("SparePartManagement.StoreBoxCodeSuffix", input.StoreBoxCodeSuffix).ConfigureAwait(false);
        await _settingManager.SetForCurrentTenantAsync("SparePartManagement.StoreBoxCodeSeparator", input.StoreBoxCodeSeparator).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads each of Check, Plan, Move, Purchase and Request from the input, so every one of them
    /// must be non-null. All five entries go to the workflow service in one UpdateByBusinessAsync
    /// call.
    /// </summary>
    public async Task WorkflowSettingAsync( SparePartWorkflowSettingsDto input)
    {
         // The workflow service is resolved at call time from the base class's LazyServiceProvider
         // rather than injected in the constructor.
         var workflowSettingAppService = LazyServiceProvider.LazyGetRequiredService<IWorkflowSettingAppService>();
        await workflowSettingAppService.UpdateByBusinessAsync(new UpdateByBusinessDto()
        {
            Settings = new List<CreateUpdateWorkflowSettingDto>()
            {
                new CreateUpdateWorkflowSettingDto()
                {
                    // BusinessKey is taken from the caller here. The parameterless overload only
                    // reads the fixed keys "SparePartManagement.Check", "SparePartManagement.Plan"
                    // and so on, so a different key will not be read back.
                    BusinessKey = input.Check.BusinessKey,
                    WorkflowId = input.Check.WorkflowId,
                    IsEnabled = input.Check.IsEnabled
                },
              
               
                new CreateUpdateWorkflowSettingDto()
                {
                    BusinessKey = input.Plan.BusinessKey,
                    WorkflowId = input.Plan.WorkflowId,
                    IsEnabled = input.Plan.IsEnabled
                },
              
               new CreateUpdateWorkflowSettingDto()
               {
                    BusinessKey = input.Move.BusinessKey,
                    WorkflowId = input.Move.WorkflowId,
                    IsEnabled = input.Move.IsEnabled
                },
                
                 new CreateUpdateWorkflowSettingDto()
                {
                    BusinessKey = input.Purchase.BusinessKey,
                    WorkflowId = input.Purchase.WorkflowId,
                    IsEnabled = input.Purchase.IsEnabled
                },

                 new CreateUpdateWorkflowSettingDto()
                {
                    BusinessKey = input.Request.BusinessKey,
                    WorkflowId = input.Request.WorkflowId,
                    IsEnabled = input.Request.IsEnabled
                }
                
            }
        }).ConfigureAwait(false);
        
    }

    /// <summary>
    /// Returns the five bindings for the current tenant, one GetAsync query per business key.
    /// </summary>
    public async Task<SparePartWorkflowSettingsDto> WorkflowSettingAsync()
    {
          var workflowSettingAppService = LazyServiceProvider.LazyGetRequiredService<IWorkflowSettingAppService>();
          // CurrentTenant.GetId() throws when no tenant is set, so this overload fails for
          // host-side calls.
          var check =await workflowSettingAppService.GetAsync(new GetWorkflowInput()
          {
              BusinessKey = "SparePartManagement.Check",
              TenantId = CurrentTenant.GetId(),
          }).ConfigureAwait(false);
           var purchase = await workflowSettingAppService.GetAsync(new GetWorkflowInput()
           {
               BusinessKey = "SparePartManagement.Purchase",
               TenantId = CurrentTenant.GetId(),
           }).ConfigureAwait(false);
            var plan= await workflowSettingAppService.GetAsync(new GetWorkflowInput()
            {
                BusinessKey = "SparePartManagement.Plan",
                TenantId = CurrentTenant.GetId(),
            }).ConfigureAwait(false);
             var request = await workflowSettingAppService.GetAsync(new GetWorkflowInput()
             {
                 BusinessKey = "SparePartManagement.Request",
                 TenantId = CurrentTenant.GetId(),
             }).ConfigureAwait(false);
              var move= await workflowSettingAppService.GetAsync(new GetWorkflowInput()
              {
                  BusinessKey = "SparePartManagement.Move",
                  TenantId = CurrentTenant.GetId(),
              }).ConfigureAwait(false);
        // A missing binding comes back as null, which yields a null WorkflowId and IsEnabled false
        // through the null-conditional and coalescing operators. The returned sections carry no
        // BusinessKey.
        return new SparePartWorkflowSettingsDto()
        {
            Check = new Check()
            {
                WorkflowId = check?.WorkflowId,
                IsEnabled = check?.IsEnabled ?? false
            },
            Plan = new Plan()
            {
                WorkflowId = plan?.WorkflowId,
                IsEnabled = plan?.IsEnabled ?? false
            },
            Purchase = new Purchase()
            {
                WorkflowId = purchase?.WorkflowId,
                IsEnabled = purchase?.IsEnabled ?? false
            },
            Request = new Request()
            {
                WorkflowId = request?.WorkflowId,
                IsEnabled = request?.IsEnabled ?? false
            },
            Move = new Move()
            {
                WorkflowId = move?.WorkflowId,
                IsEnabled = move?.IsEnabled ?? false
            }
        };
    }
}
