/*
 * Declares reads and writes for three groups of settings: general, check-form and workflow.
 * WorkflowSettingAsync is overloaded: with an input it writes the workflow settings, and without
 * one it returns them.
 */
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.Settings;

public interface ISparePartSettingsAppService : IApplicationService
{
    Task<SparePartSettingsDto> GetAsync();
    Task UpdateAsync(SparePartSettingsDto input);
    Task<CheckFormSettings> GetCheckFormSettingsAsync();
    Task CheckFormSettingsAsync(CheckFormSettings input);
    Task WorkflowSettingAsync(SparePartWorkflowSettingsDto input);
    Task<SparePartWorkflowSettingsDto> WorkflowSettingAsync();
}
