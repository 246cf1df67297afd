/*
 * Builds inventory time series for one product from stock snapshot records. One series is built
 * per room in input.RoomIds, and one per room group in input.MergeRoomIds. For each room or group
 * it loads the product's SKUs there and pairs them in memory with the snapshots created between
 * StartTime and EndTime. It then walks buckets of one day, one month or one year from StartTime
 * until a bucket start passes EndTime. Direction sets each bucket's number: summed stock of those
 * SKUs at the bucket's end (All), summed non-negative changes (Increase) or summed negative
 * changes (Decrease). Buckets are appended in time order, and all rooms and groups are returned
 * together in one FactoryData.
 */
using Jalrinix.SparePartManagement.StoreForms;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.StoreStatistic;
/// <summary>
/// 仓库统计
/// </summary>
public partial class StoreStatisticAppService : SparePartManagementAppService, IStoreStatisticAppService
{

    /// <summary>
    /// 获取历史库存明细统计
    /// </summary>
    public virtual async Task<FactoryData> GetHistoryInventoryStatistic(StoreStatisticInputDto input)
    {
        // The result keeps single rooms in RoomDatas and room groups in MergeDatas, each in input
        // order; a repeated id gives a repeated entry, and an empty id list adds nothing.
        FactoryData data = new FactoryData();
        // Every room is handled on its own: its SKUs and snapshots are queried afresh, so the
        // number of repository queries grows with the number of rooms.
        foreach (var item in input.RoomIds)
        {
            FactoryStaticData room = new FactoryStaticData();
            room.RoomId = item;
            room.ProductId = input.ProductId;
            // These filters stay deferred queries; nothing is read until the join below calls
            // ToList.
            var skus = (await _productSkuRepository.GetQueryableAsync()).Where(x => x.ProductId == input.ProductId);
            var productskus = skus.Where(x => x.RoomId == item);
            var skusnap = await _productSkuSnapshootRepository.GetQueryableAsync();
            // The range is inclusive at both ends, so the joined list never holds a snapshot after
            // EndTime, even when the last bucket reaches past it.
            var skunap = skusnap.Where(x => x.CreationTime >= input.StartTime && x.CreationTime <= input.EndTime);
            // Inner join on SKU id: each pair is one SKU with one of its snapshots in the range,
            // and SKUs without such a snapshot are absent. ToList runs the query once, so every
            // bucket below filters the same in-memory list.
            var join = productskus
                .Join(
                      skunap,
                      sku => sku.Id,
                      skusnap => skusnap.ProductSkuId,
                      (sku, skusnap) => new { sku, skusnap })
                .ToList();
            var skuQuery = await _productSkuRepository.GetQueryableAsync();
            // Unlike the join, this list also holds SKUs with no snapshot in the range, which the
            // All direction needs so their last known stock still counts.
            var productsku = skuQuery.Where(x => x.ProductId == input.ProductId).Where(x => x.RoomId == item).ToList();
            // StatisticType sets the bucket length and Direction sets what is summed; any other
            // value of either adds no buckets, but the room is still added to the result.
            switch (input.StatisticType)
            {
                case StatisticTypeEnum.TimeIncrement:
                    switch (input.Direction)
                    {
                        case DirectionEnum.All:
                            // The loop ends once a bucket start is later than EndTime. A StartTime
                            // after EndTime gives no buckets, and a bucket start exactly on
                            // EndTime still produces one more bucket.
                            DateTime time = input.StartTime;
                            while (time <= input.EndTime)
                            {
                                var _start = time;
                                // Rebuilding the end from year, month and day drops the time of
                                // day, so only the first bucket can start off midnight. A
                                // StartTime of 15:30 gives a first bucket of eight and a half
                                // hours up to the next midnight; every later bucket runs a full
                                // day from midnight to midnight.
                                var _end = new DateTime(_start.AddDays(1).Year, _start.AddDays(1).Month, _start.AddDays(1).Day);
                                StatisticFactoryData sf = new StatisticFactoryData();
                                sf.EndTime = _end;
                                sf.StartTime = _start;

                                // This day's snapshots are grouped by SKU id. The end is
                                // exclusive, so a snapshot at exactly midnight counts in the next
                                // day. join is already a list, so ToList only copies it before
                                // filtering.
                                var g = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end)
                                    .GroupBy(x => x.sku.Id).ToDictionary(x => x.Key, x => x.ToList());

                                // For All, Num is a stock level, not a change: the sum over every
                                // SKU of its stock as last recorded by the bucket's end.
                                decimal num = 0;
                                foreach (var itemsku in productsku)
                                {
                                    // A SKU with snapshots in the bucket adds the AfterNum of its
                                    // latest one there. A present key always has a non-empty
                                    // group, so LastOrDefault returns a pair. Example: snapshots
                                    // at 09:00 with AfterNum 5 and 17:00 with AfterNum 3 add 3.
                                    if (g.ContainsKey(itemsku.Id))
                                    {
                                        num += g[itemsku.Id].OrderBy(x => x.skusnap.CreationTime).LastOrDefault().skusnap.AfterNum;
                                    }
                                    else
                                    {
                                        // A SKU with no snapshot in the bucket falls back to its
                                        // latest snapshot at or before the bucket start. That read
                                        // goes to the repository and is not limited to the
                                        // requested range; with no snapshot at all the SKU adds 0.
                                        // It is one query per such SKU per bucket.
                                        var snapshotQuery = await _productSkuSnapshootRepository.GetQueryableAsync();

                                        num += snapshotQuery
                                     .Where(x => x.ProductSkuId == itemsku.Id)
                                        .Where(x => x.CreationTime <= _start)
                                        .OrderBy(x => x.CreationTime)
                                        .LastOrDefault()?.AfterNum ?? 0;
                                    }
                                }
                                sf.Num = num;
                                room.FactoryDatas.Add(sf);
                                // Starting the next bucket at this end keeps buckets contiguous,
                                // with no gap or overlap.
                                time = _end;
                            }
                            break;
                        case DirectionEnum.Increase:
                            // For Increase, Num sums DiffValue over the bucket's snapshots whose
                            // DiffValue is zero or more; an empty bucket gives 0. Example: diffs
                            // 4, 0 and -2 give 4.
                            DateTime start = input.StartTime;
                            while (start <= input.EndTime)
                            {
                                var _start = start;
                                var _end = new DateTime(_start.AddDays(1).Year, _start.AddDays(1).Month, _start.AddDays(1).Day);
                                // Only snapshots in the requested range are in the join, so a last
                                // bucket running past EndTime sums only up to EndTime.
                                var num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue >= 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                start = _end;
                            }
                            break;
                        case DirectionEnum.Decrease:
                            // For Decrease, only negative DiffValue values are summed, so Num is
                            // zero or negative. Example: diffs 4, -1 and -2 give -3, kept with its
                            // sign.
                            DateTime sa = input.StartTime;
                            while (sa <= input.EndTime)
                            {
                                var _start = sa;
                                var _end = new DateTime(_start.AddDays(1).Year, _start.AddDays(1).Month, _start.AddDays(1).Day);
                                decimal num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue < 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                sa = _end;
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                case StatisticTypeEnum.MonthIncrement:
                    switch (input.Direction)
                    {
                        case DirectionEnum.All:
                            DateTime time = input.StartTime;
                            while (time <= input.EndTime)
                            {
                                var _start = time;
                                // Monthly buckets: AddMonths keeps the day of month where it
                                // exists and otherwise clamps to the month's last day. A start on
                                // day 31 followed by a 30-day month ends on day 30. Each end
                                // becomes the next start, so later buckets keep the shorter day.
                                // The time of day is dropped as in the daily case.
                                var _end = new DateTime(_start.AddMonths(1).Year, _start.AddMonths(1).Month, _start.AddMonths(1).Day);
                                StatisticFactoryData sf = new StatisticFactoryData();
                                sf.EndTime = _end;
                                sf.StartTime = _start;
                                // Same grouping by SKU as the daily case, filtering the joined
                                // list directly. For a last month reaching past EndTime, the
                                // in-bucket snapshots stop at EndTime.
                                var g = join
                                    .Where(x => x.skusnap.CreationTime >= _start)
                                    .Where(x => x.skusnap.CreationTime < _end)
                                    .GroupBy(x => x.sku.Id).ToDictionary(x => x.Key, x => x.ToList());

                                decimal num = 0;
                                foreach (var itemsku in productsku)
                                {
                                    if (g.ContainsKey(itemsku.Id))
                                    {
                                        // Latest AfterNum inside the month for SKUs that changed
                                        // during it.
                                        num += g[itemsku.Id].OrderBy(x => x.skusnap.CreationTime).LastOrDefault().skusnap.AfterNum;
                                    }
                                    else
                                    {
                                        // Same fallback as the daily case: the latest stock at or
                                        // before the month's start, or 0 when the SKU has no
                                        // snapshot by then.
                                        var snapshotQuery = await _productSkuSnapshootRepository.GetQueryableAsync();

                                        num += snapshotQuery
                                      .Where(x => x.ProductSkuId == itemsku.Id)
                                      .Where(x => x.CreationTime <= _start)
                                      .OrderBy(x => x.CreationTime)
                                      .LastOrDefault()?.AfterNum ?? 0;
                                    }
                                }
                                sf.Num = num;
                                room.FactoryDatas.Add(sf);
                                time = _end;
                            }
                            break;
                        case DirectionEnum.Increase:
                            DateTime start = input.StartTime;
                            while (start <= input.EndTime)
                            {
                                var _start = start;
                                var _end = new DateTime(_start.AddMonths(1).Year, _start.AddMonths(1).Month, _start.AddMonths(1).Day);
                                // Non-negative changes within the month, summed; a month with no
                                // such snapshot gives 0.
                                var num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue >= 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                start = _end;
                            }
                            break;
                        case DirectionEnum.Decrease:
                            DateTime sa = input.StartTime;
                            while (sa <= input.EndTime)
                            {
                                var _start = sa;
                                var _end = new DateTime(_start.AddMonths(1).Year, _start.AddMonths(1).Month, _start.AddMonths(1).Day);
                                // Negative changes within the month, summed with their sign.
                                decimal num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue < 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                sa = _end;
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                case StatisticTypeEnum.CumulativeYear:
                    switch (input.Direction)
                    {
                        case DirectionEnum.All:
                            DateTime time = input.StartTime;
                            while (time <= input.EndTime)
                            {
                                var _start = time;
                                // Yearly buckets run one year from each start, with the time of
                                // day dropped; AddYears moves a leap day to the last day of
                                // February.
                                var _end = new DateTime(_start.AddYears(1).Year, _start.AddYears(1).Month, _start.AddYears(1).Day);
                                StatisticFactoryData sf = new StatisticFactoryData();
                                sf.EndTime = _end;
                                sf.StartTime = _start;
                                // For All, the number is still the stock level at the year's end,
                                // from that year's snapshots or the fallback.
                                var g = join
                                    .Where(x => x.skusnap.CreationTime >= _start)
                                    .Where(x => x.skusnap.CreationTime < _end)
                                    .GroupBy(x => x.sku.Id).ToDictionary(x => x.Key, x => x.ToList());

                                decimal num = 0;
                                foreach (var itemsku in productsku)
                                {
                                    if (g.ContainsKey(itemsku.Id))
                                    {
                                        // Latest AfterNum of the SKU within this year.
                                        num += g[itemsku.Id].OrderBy(x => x.skusnap.CreationTime).LastOrDefault().skusnap.AfterNum;
                                    }
                                    else
                                    {
                                        // With no snapshot in this year, the SKU's stock at the
                                        // year's start comes from any earlier snapshot, or 0.
                                        var snapshotQuery = await _productSkuSnapshootRepository.GetQueryableAsync();

                                        num += snapshotQuery
                                      .Where(x => x.ProductSkuId == itemsku.Id)
                                      .Where(x => x.CreationTime <= _start)
                                      .OrderBy(x => x.CreationTime)
                                      .LastOrDefault()?.AfterNum ?? 0;
                                    }
                                }
                                sf.Num = num;
                                room.FactoryDatas.Add(sf);
                                time = _end;
                            }
                            break;
                        case DirectionEnum.Increase:
                            DateTime start = input.StartTime;
                            while (start <= input.EndTime)
                            {
                                var _start = start;
                                var _end = new DateTime(_start.AddYears(1).Year, _start.AddYears(1).Month, _start.AddYears(1).Day);
                                // Increase per year counts only that year's snapshots. It is not a
                                // running total carried across years.
                                var num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue >= 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                start = _end;
                            }
                            break;
                        case DirectionEnum.Decrease:
                            DateTime sa = input.StartTime;
                            while (sa <= input.EndTime)
                            {
                                var _start = sa;
                                var _end = new DateTime(_start.AddYears(1).Year, _start.AddYears(1).Month, _start.AddYears(1).Day);
                                // Decrease per year sums only that year's negative changes, so
                                // each bucket is independent of the ones before.
                                decimal num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue < 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                sa = _end;
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
            // The room is added after all its buckets are built, even when it has none.
            data.RoomDatas.Add(room);

        }
        // Each MergeRoomIds entry is a collection of room ids treated as one merged room. SKUs of
        // the product in any of those rooms are pooled, so bucket values are totals across the
        // group.
        foreach (var item in input.MergeRoomIds)
        {
            MergeFactoryData room = new MergeFactoryData();
            // The group's id collection is stored as given, so the result names exactly the rooms
            // that were pooled.
            room.RoomIds = item;
            room.ProductId = input.ProductId;
            var skus = (await _productSkuRepository.GetQueryableAsync()).Where(x => x.ProductId == input.ProductId);
            // A SKU matches when its RoomId is in the group. A room repeated in the group does not
            // count its SKUs twice. An empty group matches no SKU, so all its buckets come out as
            // 0.
            var productskus = skus.Where(x => item.Contains(x.RoomId));
            var skusnap = await _productSkuSnapshootRepository.GetQueryableAsync();
            var skunap = skusnap.Where(x => x.CreationTime >= input.StartTime && x.CreationTime <= input.EndTime);
            // Same inner join as for a single room, but over the pooled SKUs, read once into
            // memory.
            var join = productskus
                .Join(
                      skunap,
                      sku => sku.Id,
                      skusnap => skusnap.ProductSkuId,
                      (sku, skusnap) => new { sku, skusnap })
                .ToList();
            var skuQuery = await _productSkuRepository.GetQueryableAsync();
            // Pooled SKUs, including those without snapshots in the range, so their last known
            // stock still counts for All.
            var productsku = skuQuery.Where(x => x.ProductId == input.ProductId).Where(x => item.Contains(x.RoomId)).ToList();
            // Bucket and direction handling from here matches the single-room branch; only the SKU
            // set differs.
            switch (input.StatisticType)
            {
                case StatisticTypeEnum.TimeIncrement:
                    switch (input.Direction)
                    {
                        case DirectionEnum.All:
                            DateTime time = input.StartTime;
                            while (time <= input.EndTime)
                            {
                                var _start = time;
                                // The first daily bucket again ends at the midnight after
                                // StartTime; later ones are whole days.
                                var _end = new DateTime(_start.AddDays(1).Year, _start.AddDays(1).Month, _start.AddDays(1).Day);
                                StatisticFactoryData sf = new StatisticFactoryData();
                                sf.EndTime = _end;
                                sf.StartTime = _start;

                                // Grouping is per SKU, and each SKU has one RoomId, so each SKU in
                                // the group adds its stock once per bucket.
                                var g = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end)
                                    .GroupBy(x => x.sku.Id).ToDictionary(x => x.Key, x => x.ToList());

                                decimal num = 0;
                                foreach (var itemsku in productsku)
                                {
                                    if (g.ContainsKey(itemsku.Id))
                                    {
                                        // Latest in-bucket AfterNum of this SKU, added to the
                                        // group total.
                                        num += g[itemsku.Id].OrderBy(x => x.skusnap.CreationTime).LastOrDefault().skusnap.AfterNum;
                                    }
                                    else
                                    {
                                        // Fallback per SKU to its last stock at or before the
                                        // bucket start, or 0; it is one query per SKU without a
                                        // snapshot in this day.
                                        var snapshotQuery = await _productSkuSnapshootRepository.GetQueryableAsync();

                                        num += snapshotQuery
                                     .Where(x => x.ProductSkuId == itemsku.Id)
                                        .Where(x => x.CreationTime <= _start)
                                        .OrderBy(x => x.CreationTime)
                                        .LastOrDefault()?.AfterNum ?? 0;
                                    }
                                }
                                sf.Num = num;
                                room.FactoryDatas.Add(sf);
                                time = _end;
                            }
                            break;
                        case DirectionEnum.Increase:
                            DateTime start = input.StartTime;
                            while (start <= input.EndTime)
                            {
                                var _start = start;
                                var _end = new DateTime(_start.AddDays(1).Year, _start.AddDays(1).Month, _start.AddDays(1).Day);
                                // Group-wide sum of non-negative daily changes across all pooled
                                // SKUs.
                                var num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue >= 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                start = _end;
                            }
                            break;
                        case DirectionEnum.Decrease:
                            DateTime sa = input.StartTime;
                            while (sa <= input.EndTime)
                            {
                                var _start = sa;
                                var _end = new DateTime(_start.AddDays(1).Year, _start.AddDays(1).Month, _start.AddDays(1).Day);
                                // Group-wide sum of negative daily changes, so the value is zero
                                // or negative.
                                decimal num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue < 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                sa = _end;
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                case StatisticTypeEnum.MonthIncrement:
                    switch (input.Direction)
                    {
                        case DirectionEnum.All:
                            DateTime time = input.StartTime;
                            while (time <= input.EndTime)
                            {
                                var _start = time;
                                // Monthly group buckets clamp the day of month as in the
                                // single-room monthly case.
                                var _end = new DateTime(_start.AddMonths(1).Year, _start.AddMonths(1).Month, _start.AddMonths(1).Day);
                                StatisticFactoryData sf = new StatisticFactoryData();
                                sf.EndTime = _end;
                                sf.StartTime = _start;
                                // The month's pooled snapshots grouped by SKU, with the end
                                // exclusive.
                                var g = join
                                    .Where(x => x.skusnap.CreationTime >= _start)
                                    .Where(x => x.skusnap.CreationTime < _end)
                                    .GroupBy(x => x.sku.Id).ToDictionary(x => x.Key, x => x.ToList());

                                decimal num = 0;
                                foreach (var itemsku in productsku)
                                {
                                    if (g.ContainsKey(itemsku.Id))
                                    {
                                        num += g[itemsku.Id].OrderBy(x => x.skusnap.CreationTime).LastOrDefault().skusnap.AfterNum;
                                    }
                                    else
                                    {
                                        var snapshotQuery = await _productSkuSnapshootRepository.GetQueryableAsync();

                                        // A SKU unchanged during the month carries its stock from
                                        // before the month start, or 0.
                                        num += snapshotQuery
                                      .Where(x => x.ProductSkuId == itemsku.Id)
                                      .Where(x => x.CreationTime <= _start)
                                      .OrderBy(x => x.CreationTime)
                                      .LastOrDefault()?.AfterNum ?? 0;
                                    }
                                }
                                sf.Num = num;
                                room.FactoryDatas.Add(sf);
                                time = _end;
                            }
                            break;
                        case DirectionEnum.Increase:
                            DateTime start = input.StartTime;
                            while (start <= input.EndTime)
                            {
                                var _start = start;
                                var _end = new DateTime(_start.AddMonths(1).Year, _start.AddMonths(1).Month, _start.AddMonths(1).Day);
                                // Pooled non-negative changes for the month.
                                var num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue >= 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                start = _end;
                            }
                            break;
                        case DirectionEnum.Decrease:
                            DateTime sa = input.StartTime;
                            while (sa <= input.EndTime)
                            {
                                var _start = sa;
                                var _end = new DateTime(_start.AddMonths(1).Year, _start.AddMonths(1).Month, _start.AddMonths(1).Day);
                                // Pooled negative changes for the month.
                                decimal num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue < 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                sa = _end;
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                case StatisticTypeEnum.CumulativeYear:
                    switch (input.Direction)
                    {
                        case DirectionEnum.All:
                            DateTime time = input.StartTime;
                            while (time <= input.EndTime)
                            {
                                var _start = time;
                                // Yearly group buckets, each one year from its start.
                                var _end = new DateTime(_start.AddYears(1).Year, _start.AddYears(1).Month, _start.AddYears(1).Day);
                                StatisticFactoryData sf = new StatisticFactoryData();
                                sf.EndTime = _end;
                                sf.StartTime = _start;
                                var g = join
                                    .Where(x => x.skusnap.CreationTime >= _start)
                                    .Where(x => x.skusnap.CreationTime < _end)
                                    .GroupBy(x => x.sku.Id).ToDictionary(x => x.Key, x => x.ToList());

                                decimal num = 0;
                                foreach (var itemsku in productsku)
                                {
                                    if (g.ContainsKey(itemsku.Id))
                                    {
                                        // Stock of this SKU at its last snapshot in the year.
                                        num += g[itemsku.Id].OrderBy(x => x.skusnap.CreationTime).LastOrDefault().skusnap.AfterNum;
                                    }
                                    else
                                    {
                                        var snapshotQuery = await _productSkuSnapshootRepository.GetQueryableAsync();
                                        
                                        // Earlier stock for SKUs with no snapshot in the year, or
                                        // 0 when none exists.
                                        num += snapshotQuery
                                      .Where(x => x.ProductSkuId == itemsku.Id)
                                      .Where(x => x.CreationTime <= _start)
                                      .OrderBy(x => x.CreationTime)
                                      .LastOrDefault()?.AfterNum ?? 0;
                                    }
                                }
                                sf.Num = num;
                                room.FactoryDatas.Add(sf);
                                time = _end;
                            }
                            break;
                        case DirectionEnum.Increase:
                            DateTime start = input.StartTime;
                            while (start <= input.EndTime)
                            {
                                var _start = start;
                                var _end = new DateTime(_start.AddYears(1).Year, _start.AddYears(1).Month, _start.AddYears(1).Day);
                                // Pooled non-negative changes within this year only.
                                var num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue >= 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                start = _end;
                            }
                            break;
                        case DirectionEnum.Decrease:
                            DateTime sa = input.StartTime;
                            while (sa <= input.EndTime)
                            {
                                var _start = sa;
                                var _end = new DateTime(_start.AddYears(1).Year, _start.AddYears(1).Month, _start.AddYears(1).Day);
                                // Pooled negative changes within this year only.
                                decimal num = join.ToList()
                                    .Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime < _end && x.skusnap.DiffValue < 0)
                                    .Sum(x => x.skusnap.DiffValue);
                                room.FactoryDatas.Add(new StatisticFactoryData()
                                {
                                    Num = num,
                                    EndTime = _end,
                                    StartTime = _start,
                                });
                                sa = _end;
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
            // The group is added whether or not any buckets were built for it.
            data.MergeDatas.Add(room);
        }
        // Holds every requested room and group with its buckets.
        return data;
    }
}
