/*
 * States of a check job, stored as 0 to 4; every new job starts in ToBeStarted.
 */
using System.ComponentModel;

namespace Jalrinix.SparePartManagement.StoreCheckJobs;

public enum StoreCheckJobStatus
{
    [Description("待执行")] ToBeStarted = 0,
    [Description("执行中")] InProgress = 1,
    [Description("一级审核中")] AuditingFirstLevel = 2,
    [Description("已完成")] Finished = 3,
    [Description("已取消")] Canceled = 4
}
