/*
 * Approval states with the fixed values 0 to 2; the Description attributes give their display
 * text.
 */
using System.ComponentModel;

namespace Jalrinix.SparePartManagement.Workflows;

/// <summary>
/// 审批流程状态
/// </summary>
public enum FlowStatus
{
    [Description("审核中")]
    审核中 = 0,

    [Description("审核通过")]
    审核通过 = 1,

    [Description("审核驳回")]
    审核驳回 = 2
}
