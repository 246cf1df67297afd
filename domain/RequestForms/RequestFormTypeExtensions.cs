/*
 * Builds the workflow business type from the enum name, e.g. Move gives
 * "SparePartManagement.Move".
 */
namespace Jalrinix.SparePartManagement.RequestForms;

public static class RequestFormTypeExtensions
{
    /// <summary>
    /// 工作流业务类型（WorkflowDefinitionProvider 的 BusinessKey）
    /// </summary>
    public static string GetWorkflowBusinessType(this RequestFormType type) => $"SparePartManagement.{type}";
}
