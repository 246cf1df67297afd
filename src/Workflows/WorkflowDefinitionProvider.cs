/*
 * Registers the spare-part workflow definitions. Define gets or adds a "SparePartManagement" group
 * and adds six definitions (check, request, plan, purchase, move and scrap), each identified by a
 * BusinessKey and created with IsEnabled set to false.
 */
using Jalrinix.Basals.Workflows;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.SparePartManagement.Workflows;

/// <summary>
/// 流程定义提供者，定义所有备品备件相关的流程
/// </summary>
public class WorkflowDefinitionProvider : IWorkflowDefinitionProvider, ITransientDependency
{
    /// <summary>
    /// 定义流程
    /// </summary>
    /// <param name="context">流程定义上下文</param>
    public void Define(WorkflowDefinitionContext context)
    {
        var group = context.GetOrAdd("SparePartManagement", displayName: "备品备件");
        // Each following definition is passed to the Define method of the value returned by the
        // previous call, so the order of these calls decides which object each one is defined on.
        var check = group.Define(new WorkflowDefinition
        {
            BusinessKey = "SparePartManagement.Check",
            BusinessName = "盘点单",
            IsEnabled = false
        });
        var request = check.Define(new WorkflowDefinition
        {
            BusinessKey = "SparePartManagement.Request",
            BusinessName = "申领单",
            IsEnabled = false
        });
        var plan = request.Define(new WorkflowDefinition
        {
            BusinessKey = "SparePartManagement.Plan",
            BusinessName = "使用计划",
            IsEnabled = false
        });

        var purchase = plan.Define(new WorkflowDefinition
        {
            BusinessKey = "SparePartManagement.Purchase",
            BusinessName = "采购申请",
            IsEnabled = false
        });

        var move = purchase.Define(new WorkflowDefinition
        {
            BusinessKey = "SparePartManagement.Move",
            BusinessName = "移库申请",
            IsEnabled = false
        });

        // Scrap is the final entry, so its Define result is not kept.
        move.Define(new WorkflowDefinition
        {
            BusinessKey = "SparePartManagement.Scrap",
            BusinessName = "报废申请",
            IsEnabled = false
        });
    }
}
