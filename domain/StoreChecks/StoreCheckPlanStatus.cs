/*
 * The three states a store check plan can be in, stored as 0, 1 and 2.
 */
using System.ComponentModel;

namespace Jalrinix.SparePartManagement.StoreChecks;

public enum StoreCheckPlanStatus
{
    [Description("待发布")] ToBePublish = 0,
    [Description("已启动")] Started = 1,
    [Description("已停止")] Stopped = 2
}
