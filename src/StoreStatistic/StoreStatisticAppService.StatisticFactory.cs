/*
 * Builds a stock-movement report for spare part SKUs, as one set of grand totals and as a split
 * per plant. SKUs are narrowed by up to three product ids, and snapshot rows with a nonzero
 * DiffValue act as the movement log, cut to the requested window. A per-SKU loop adds opening,
 * issued, received and closing sums to statisticTotal, each as its own database query. The same
 * rows are then loaded once and regrouped by FactoryId into ModuleTops.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.StoreStatistic;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NPOI.Util;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp.Threading;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Jalrinix.SparePartManagement.StoreStatistic;

public partial class StoreStatisticAppService : SparePartManagementAppService, IStoreStatisticAppService
{


    [UnitOfWork]
    public async Task<FactoryData> StatisticFactory(StoreStatisticInputDto input)
    {
        FactoryData model = new FactoryData();

        var skus = await _productSkuRepository.GetQueryableAsync();

        // Each non-empty id adds another Where, so the filters combine with AND: a SKU passes only
        // if its ProductId equals every id given. Guid.Parse throws on an id that is not a valid
        // GUID.
        if (!input.spare1Id.IsNullOrEmpty())
        {
            skus = skus.Where(x => x.ProductId == Guid.Parse(input.spare1Id));
        }
        if (!input.spare2Id.IsNullOrEmpty())
        {
            skus = skus.Where(x => x.ProductId == Guid.Parse(input.spare2Id));
        }
        if (!input.spare3Id.IsNullOrEmpty())
        {
            skus = skus.Where(x => x.ProductId == Guid.Parse(input.spare3Id));
        }

        // Rows whose DiffValue is zero record no movement, so they are dropped from both q and
        // all.
        var q = (await _productSkuSnapshootRepository.GetQueryableAsync())
                    .Where(x => x.DiffValue != 0);
        // Every movement before the start filter: the opening stock is their sum before the start.
        var all = q;

        if (input.StartTime != null)
        {
            DateTime _start = input.StartTime;

            q = q.Where(x => x.CreationTime >= _start);
        }

        if (input.EndTime != null)
        {
            // One day is added so the whole end date counts when the caller passes a date with no
            // time. For example, an end of 2 March becomes 3 March 00:00; a row stamped exactly at
            // that midnight belongs to the next day and is left out.
            DateTime _end = input.EndTime!.Value.AddDays(1);

            q = q.Where(x => x.CreationTime < _end);
        }



        // 按型号统计
        foreach (var itemsku in skus.ToList())
        {
            var query = q.Where(x => x.ProductSkuId == itemsku.Id);

            if (input.StartTime != null)
            {
                DateTime _start = input.StartTime;
                // The cast to decimal? lets Sum yield null for a SKU with no earlier rows, which
                // ?? turns into 0.
                model.statisticTotal.TotalOpening += all.Where(x => x.ProductSkuId == itemsku.Id && x.CreationTime < _start)
                                                    .Sum(x => (decimal?)x.DiffValue) ?? 0;
                // Negative DiffValue rows are issues and positive ones are receipts, so
                // DepartTotal grows as a negative number.
                model.statisticTotal.DepartTotal += query.Where(x => x.DiffValue < 0 && x.CreationTime >= _start)
                                                    .Sum(x => x.DiffValue);
                model.statisticTotal.ReceivedTotal += query.Where(x => x.DiffValue > 0 && x.CreationTime >= _start)
                                                    .Sum(x => (decimal?)x.DiffValue) ?? 0;
            }

            if (input.EndTime != null)
            {
                DateTime _end = input.EndTime!.Value.AddDays(1);
                // The closing balance sums every movement up to that date, so it includes the
                // opening stock from before the start.
                model.statisticTotal.TotalClosing += input.StartTime == null
                                                            ? query.Where(x => x.CreationTime <= _end)
                                                                   .Sum(x => x.DiffValue)
                                                            : all.Where(x => x.ProductSkuId == itemsku.Id && x.CreationTime < _end)
                                                                   .Sum(x => (decimal?)x.DiffValue) ?? 0;
            }

        }

        // This cross join with a key filter returns each SKU paired with each of its window rows,
        // loaded into memory once.
        var skuSnapshots = (from sku in skus
                            from skusnap in q
                            where skusnap.ProductSkuId == sku.Id
                            select new { sku, skusnap }).ToList();

        if (input.StartTime != null && input.EndTime != null)
        {
            DateTime _start = input.StartTime;
            DateTime _end = input.EndTime!.Value.AddDays(1);
            skuSnapshots = skuSnapshots.Where(x => x.skusnap.CreationTime >= _start && x.skusnap.CreationTime <= _end).ToList();
        }

        // Ordering by time before grouping keeps each SKU's list in chronological order.
        skuSnapshots = skuSnapshots.OrderBy(x => x.skusnap.CreationTime).ToList();

        var skudata = skuSnapshots.GroupBy(x => x.sku.Id)
                    .ToDictionary(x => x.Key, x => x.ToList());

        // 汇总仓库数据
        var factoryIds = skuSnapshots.Select(x => x.skusnap.FactoryId).Distinct().ToArray();

        foreach (var item in factoryIds)
        {
            FactoryStaticData _data = new FactoryStaticData();
            _data.FactoryId = item;
            // Opening stock for this plant sums every earlier row of the selected SKUs at that
            // plant, and no rows give 0.
            _data.TotalOpening = (from sku in skus
                                  from skusnap in all
                                  where skusnap.ProductSkuId == sku.Id && skusnap.FactoryId == item && skusnap.CreationTime < input.StartTime
                                  select (decimal?)skusnap.DiffValue).Sum() ?? 0;
            // Flattens the per-SKU lists back into one list and keeps this plant's rows.
            var datas = skudata.Values
                               .SelectMany(x => x)
                               .Where(x => x.skusnap.FactoryId == item)
                               .ToList();
            if(datas.Count==0)
                continue;
            // Example: an opening of 10 with window rows +5 and -3 gives DepartTotal -3,
            // ReceivedTotal 5 and TotalClosing 12.
            _data.DepartTotal = datas.Where(x => x.skusnap.DiffValue < 0)
                                                .Sum(x => x.skusnap.DiffValue);
            _data.ReceivedTotal = datas.Where(x => x.skusnap.DiffValue >= 0)
                                                .Sum(x => x.skusnap.DiffValue);
            // The closing figure for a plant is its opening stock plus the net of movements in the window.
            _data.TotalClosing = _data.TotalOpening + datas.Sum(x => x.skusnap.DiffValue);

            // Plants appear in ModuleTops in the order their ids first occur in the time-ordered
            // rows.
            model.ModuleTops.Add(_data);
        }


        // With no matching SKUs, the model comes back with no amounts added and no plant entries.
        return model;
    }
}
