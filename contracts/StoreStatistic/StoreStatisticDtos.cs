/*
 * Defines the input and result shapes of the store statistics service. The input names a time
 * range, spare parts, rooms, merged room groups, a statistic type and a direction. FactoryData
 * returns totals as FactoryStaticData, each with a series of StatisticFactoryData buckets; merged
 * groups as MergeFactoryData; and per-SKU summaries (RoomAreaUse) grouped by room, organization or
 * person. StatisticEnumDtos turns the two enums into value, name and description lists for the
 * page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Jalrinix.SparePartManagement.StoreStatistic;

public class StoreStatisticInputDto
{
    public DateTime StartTime { get; set; }

    public DateTime? EndTime { get; set; }

    /// <summary>备件（产品）Id，三个条件同时生效</summary>
    public string spare1Id { get; set; }

    public string spare2Id { get; set; }

    public string spare3Id { get; set; }

    public Guid ProductId { get; set; }

    /// <summary>
    /// Starts as an empty list, so it is not null when a client leaves it out; MergeRoomIds below
    /// starts the same way.
    /// </summary>
    public List<Guid> RoomIds { get; set; } = new();

    /// <summary>每一组库房合并统计</summary>
    public List<List<Guid>> MergeRoomIds { get; set; } = new();

    public StatisticTypeEnum StatisticType { get; set; }

    public DirectionEnum Direction { get; set; }
}

/// <summary>
/// 统计页面使用的枚举集合
/// </summary>
public class StatisticEnumDtos
{
    /// <summary>
    /// Both lists are filled by their initializers when an instance is created, so no further code
    /// is needed to populate them.
    /// </summary>
    public List<StatisticEnumItemDto> StatisticTypes { get; set; } = StatisticEnumItemDto.Of<StatisticTypeEnum>();

    public List<StatisticEnumItemDto> Directions { get; set; } = StatisticEnumItemDto.Of<DirectionEnum>();
}

public class StatisticEnumItemDto
{
    public int Value { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Builds one item per value, in the order Enum.GetValues returns them: Value is the number,
    /// Name the member name, and Description the text of its DescriptionAttribute, or null when the
    /// member has none. Example: a member A = 1 marked [Description("X")] gives Value 1, Name "A",
    /// Description "X".
    /// </summary>
    public static List<StatisticEnumItemDto> Of<TEnum>() where TEnum : struct, Enum
    {
        return Enum.GetValues<TEnum>().Select(x => new StatisticEnumItemDto
        {
            Value = Convert.ToInt32(x),
            Name = x.ToString(),
            Description = typeof(TEnum).GetField(x.ToString())!.GetCustomAttribute<DescriptionAttribute>()?.Description
        }).ToList();
    }
}

public class FactoryData
{
    /// <summary>
    /// Unlike the four lists below, the three group lists have no initializer and stay null until
    /// set.
    /// </summary>
    public List<RoomGroupUse> RoomGroupRefers { get; set; }

    public List<RoomGroupUse> OrgGroupRefers { get; set; }

    public List<RooPeoplemGroupUse> PeopleUserGroupRefers { get; set; }

    /// <summary>所选备件的出入库合计</summary>
    public FactoryStaticData statisticTotal { get; set; } = new();

    /// <summary>按工厂的出入库合计</summary>
    public List<FactoryStaticData> ModuleTops { get; set; } = new();

    public List<FactoryStaticData> RoomDatas { get; set; } = new();

    public List<MergeFactoryData> MergeDatas { get; set; } = new();
}

public class FactoryStaticData
{
    public Guid? FactoryId { get; set; }

    public Guid RoomId { get; set; }

    public Guid ProductId { get; set; }

    public decimal TotalOpening { get; set; }

    public decimal DepartTotal { get; set; }

    public decimal ReceivedTotal { get; set; }

    public decimal TotalClosing { get; set; }

    /// <summary>
    /// Each bucket spans StartTime to EndTime and holds one Num.
    /// </summary>
    public List<StatisticFactoryData> FactoryDatas { get; set; } = new();
}

public class MergeFactoryData
{
    public List<Guid> RoomIds { get; set; }

    public Guid ProductId { get; set; }

    public List<StatisticFactoryData> FactoryDatas { get; set; } = new();
}

public class StatisticFactoryData
{
    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }

    public decimal Num { get; set; }
}

public class RoomGroupUse
{
    public string RoomName { get; set; }

    public string RoomAreaName { get; set; }

    public string RoomAreaCode { get; set; }

    public List<RoomAreaUse> Data { get; set; }
}

/// <summary>
/// Holds the same Data list as RoomGroupUse, but under a single Name instead of room and area
/// texts.
/// </summary>
public class RooPeoplemGroupUse
{
    public string Name { get; set; }

    public List<RoomAreaUse> Data { get; set; }
}

/// <summary>
/// 一个 SKU 在统计区间内的出入库汇总
/// </summary>
public class RoomAreaUse
{
    /// <summary>库房 Id（按人员分组时为人员 Id）</summary>
    public Guid? Id { get; set; }

    public Guid ProductSkuID { get; set; }

    public string ProductSkuName { get; set; }

    public string ProductSkuTitle { get; set; }

    public string ProductCategiryTitle { get; set; }

    public string UnitTitle { get; set; }

    public string StoreRoomTitle { get; set; }

    public string StoreRoomAreaTitle { get; set; }

    public Guid? ByOrgID { get; set; }

    public string ByOrgName { get; set; }

    /// <summary>入库数量合计</summary>
    public decimal DiffValuleCount { get; set; }

    /// <summary>出库数量合计（负数）</summary>
    public decimal minusDiffValues { get; set; }

    /// <summary>
    /// The three group counts are int, unlike the decimal quantity sums above.
    /// </summary>
    public int GroupCount { get; set; }

    public int GroupDiffValuleCount { get; set; }

    public int MinusGroupDiffValuleCount { get; set; }

    /// <summary>
    /// Despite their names, maxNumber and minNumber are DateTime values, not numbers.
    /// </summary>
    public DateTime maxNumber { get; set; }

    public DateTime minNumber { get; set; }
}
