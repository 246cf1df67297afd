/*
 * States of a check form, stored as the numbers 0 to 4, with display labels in the descriptions.
 */
using System.ComponentModel;

namespace Jalrinix.SparePartManagement.StoreCheckForms;

public enum StoreCheckFormStatus
{
    [Description("草稿")] Draft = 0,
    [Description("审核中")] Check = 1,
    [Description("重新盘点")] ReCheck = 2,
    [Description("已完成")] Finished = 3,
    [Description("已取消")] Canceled = 4
}
