/*
 * Lifecycle states of a request form, from draft through approval to canceled or completed.
 */
using System.ComponentModel;

namespace Jalrinix.SparePartManagement.RequestForms;

public enum RequestFormState
{
    [Description("草稿")] Draft = 0,
    [Description("审核中")] Approving = 1,
    [Description("审核通过")] Approved = 2,
    [Description("审核拒绝")] Rejected = 3,
    [Description("已取消")] Canceled = 4,
    [Description("已完成")] Completed = 5
}
