/*
 * Two enums for historical stock statistics: one sets the time grouping (day, month or year), the
 * other whether stock levels, increases or decreases are counted.
 */
using System.ComponentModel;

namespace Jalrinix.SparePartManagement.StoreStatistic;

/// <summary>
/// 历史库存统计的时间粒度
/// </summary>
public enum StatisticTypeEnum
{
    [Description("按日")]
    TimeIncrement = 0,
    [Description("按月")]
    MonthIncrement = 1,
    [Description("按年")]
    CumulativeYear = 2
}

/// <summary>
/// 历史库存统计的方向：库存量、入库增量、出库减量
/// </summary>
public enum DirectionEnum
{
    [Description("库存")]
    All = 0,
    [Description("增加")]
    Increase = 1,
    [Description("减少")]
    Decrease = 2
}
