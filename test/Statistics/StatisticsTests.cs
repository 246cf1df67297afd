/*
 * Exercises the store statistics and the hazardous-goods exports on data built through the form
 * services. MoveAsync makes a product of a hazardous category and a fresh room of factory 1 with a
 * shelf. It receives 10 into that room, issues 4 to 生产部 and returns the ids later steps need. The
 * statistics tests read usage groups, in/out/closing totals and bucketed stock history, using
 * SetCreationTimeAsync to move snapshot times onto fixed days. The export tests link forms to a
 * finished stock-check form, decode the base64 xlsx data URI the exports return, and compare the
 * seven text cells of each data row.
 */
using Jalrinix.SparePartManagement.Exports;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.SparePartManagement.Settings;
using Jalrinix.SparePartManagement.StoreCheckForms;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.StoreStatistic;
using Jalrinix.SparePartManagement.Units;
using Microsoft.Extensions.DependencyInjection;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.SettingManagement;
using Xunit;

namespace Jalrinix.SparePartManagement.Statistics;

public class StatisticsTests(SparePartManagementTestFixture fixture) : SparePartManagementTestBase(fixture)
{
    // host configuration (MakerData): factory 一号工厂; 生产部 is both an organization unit and a base-data unit
    private static readonly Guid Factory1 = Guid.Parse("3a000000-0000-0000-0000-0000000000c1");
    /// <summary>
    /// Organization unit given to every room AddRoomAsync creates and to the issue in MoveAsync;
    /// products created with ofUnit1 also carry it.
    /// </summary>
    private static readonly Guid Unit1 = Guid.Parse("3a000000-0000-0000-0000-0000000000b1");

    /// <summary>
    /// Ids produced by MoveAsync: the product, the random tag in all its names, the room and shelf,
    /// the SKU, and the receipt and issue forms.
    /// </summary>
    private record Moved(Guid ProductId, string Tag, Guid RoomId, Guid ShelfId, Guid SkuId, Guid InId, Guid OutId);

    private Task<StoreFormDto> CreateFormAsync(StoreFormCreateDto input) => CallAsync<StoreFormsAppService, StoreFormDto>(s => s.CreateAsync(input));

    /// <summary>
    /// Receives num of the product onto the given room and shelf with a fixed production date; the
    /// created form's first item carries the SKU the stock was booked on.
    /// </summary>
    private Task<StoreFormDto> InAsync(Guid productId, Guid roomId, Guid shelfId, decimal num) => CreateFormAsync(new StoreFormCreateDto
    {
        FormType = StoreFormType.ReceiveInStore,
        Items = [new StoreFormItemCreateDto { ProductId = productId, RoomId = roomId, ShelfId = shelfId, Num = num, ProductionDate = new DateTime(2024, 1, 1) }]
    });

    /// <summary>A product of a hazardous category in a new room of factory 1 (unit 生产部); 10 in, then 4 out to 生产部.</summary>
    private async Task<Moved> MoveAsync(bool ofUnit1 = false, string category = "甲醇", string typeCode = "UN1230")
    {
        // The tag keeps category code, product name, specification and room names unique across
        // tests.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Category and a 瓶 count unit are inserted in one unit of work. The category's type code
        // and name become the register's UN number and name columns, and its 易燃 and 桶 fill the
        // last two columns.
        var (categoryId, unitId) = await WithUnitOfWorkAsync(async sp => (
            (await sp.GetRequiredService<IRepository<ProductCategory, Guid>>().InsertAsync(new ProductCategory(Guid.NewGuid(), category, null, typeCode, null, null, null, null, default)
                { Code = "C" + tag, DangerousCharacter = "易燃", PackingMaterial = "桶" })).Id,
            (await sp.GetRequiredService<IRepository<Unit, Guid>>().InsertAsync(new Unit { UnitName = "瓶" })).Id));
        // Unit takes the count unit just inserted, while UnitId is Unit1 only when ofUnit1 is set.
        // Otherwise it is null, which leaves that register column blank.
        var product = await CallAsync<ProductsAppService, ProductDto>(s => s.CreateAsync(new ProductCreateDto
        {
            Name = "P" + tag, Specification = "S" + tag, Unit = unitId, ProductCategoryId = categoryId, UnitId = ofUnit1 ? Unit1 : null
        }));
        var (roomId, shelfId) = await AddRoomAsync(tag);
        var inForm = await InAsync(product.Id, roomId, shelfId, 10);
        // The receipt assigned the SKU; the issue names only that SKU, with no room or shelf, and
        // goes to organization unit Unit1.
        var skuId = inForm.Items[0].ProductSkuId!.Value;
        var outForm = await CreateFormAsync(new StoreFormCreateDto
        {
            FormType = StoreFormType.SendOutStore, OrganizationUnitId = Unit1,
            Items = [new StoreFormItemCreateDto { ProductId = product.Id, ProductSkuId = skuId, Num = 4 }]
        });
        return new Moved(product.Id, tag, roomId, shelfId, skuId, inForm.Id, outForm.Id);
    }

    /// <summary>
    /// Inserts a room of factory 1 assigned to Unit1 with one area. It also switches on direct
    /// in-store and out-store for the current tenant, so the receipt and issue forms created
    /// afterwards run with both settings on.
    /// </summary>
    private Task<(Guid, Guid)> AddRoomAsync(string tag) => WithUnitOfWorkAsync(async sp =>
    {
        var room = await sp.GetRequiredService<IRepository<StoreRoom, Guid>>().InsertAsync(new StoreRoom(Guid.NewGuid(), "R" + tag, "Room" + tag, Unit1) { FactoryId = Factory1 });
        var area = await sp.GetRequiredService<IRepository<StoreRoomArea, Guid>>().InsertAsync(new StoreRoomArea(Guid.NewGuid(), room.Id, "A" + tag, "Area" + tag));
        var settings = sp.GetRequiredService<ISettingManager>();
        await settings.SetForCurrentTenantAsync(SparePartManagementSettings.InStoreDirectIsEnabled, "True");
        await settings.SetForCurrentTenantAsync(SparePartManagementSettings.OutStoreDirectIsEnabled, "True");
        return (room.Id, area.Id);
    });

    /// <summary>A room of factory 1 without organization unit: it gets no row of the register.</summary>
    private Task<Guid> NoUnitRoomAsync(Guid? factoryId = null) => WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<IRepository<StoreRoom, Guid>>()
        .InsertAsync(new StoreRoom(Guid.NewGuid(), "N" + Guid.NewGuid().ToString("N")[..8], "no unit") { FactoryId = factoryId ?? Factory1 })).Id);

    /// <summary>
    /// Moves every stock snapshot of a form to a fixed time; the history statistics bucket
    /// movements by these times, so this places each movement on a chosen day.
    /// </summary>
    private Task SetCreationTimeAsync(Guid formId, DateTime time) => WithUnitOfWorkAsync(async sp =>
    {
        var repo = sp.GetRequiredService<IRepository<StoreFormProductSkuSnapshoot>>();
        foreach (var snap in await repo.GetListAsync(x => x.StoreFormId == formId))
        {
            snap.SetCreationTime(time);
            await repo.UpdateAsync(snap);
        }
    });

    /// <summary>Links the forms to a stock-check form, which the hazardous-goods register requires of issued stock.</summary>
    private Task LinkCheckFormAsync(params Guid[] formIds) => WithUnitOfWorkAsync(async sp =>
    {
        var check = await sp.GetRequiredService<IRepository<StoreCheckForm, Guid>>().InsertAsync(
            new StoreCheckForm(Guid.NewGuid(), "B" + Guid.NewGuid().ToString("N")[..8], null, null, null, null, null, StoreCheckFormStatus.Finished, null, null, null, null));
        var forms = sp.GetRequiredService<IRepository<StoreForm, Guid>>();
        foreach (var id in formIds)
        {
            var form = await forms.GetAsync(id);
            form.StoreCheckFormId = check.Id;
            await forms.UpdateAsync(form);
        }
    });

    private Task<FactoryData> HistoryAsync(StoreStatisticInputDto input) =>
        CallAsync<StoreStatisticAppService, FactoryData>(s => s.GetHistoryInventoryStatistic(input));

    /// <summary>
    /// Bucket values in order, so that a whole series can be compared in one assertion.
    /// </summary>
    private static decimal[] Nums(List<StatisticFactoryData> data) => data.Select(x => x.Num).ToArray();

    /// <summary>
    /// Exports return the workbook as a data URI. After the prefix is checked, the rest is
    /// base64-decoded and opened as xlsx, and only the first sheet is read.
    /// </summary>
    private static ISheet Decode(string data)
    {
        const string prefix = "data:text/plain;base64,";
        Assert.StartsWith(prefix, data);
        return new XSSFWorkbook(new MemoryStream(Convert.FromBase64String(data[prefix.Length..]))).GetSheetAt(0);
    }

    /// <summary>
    /// Reads the first seven cells of a row as strings; a missing row or cell fails the test with
    /// an exception.
    /// </summary>
    private static string[] Cells(ISheet sheet, int row) => Enumerable.Range(0, 7).Select(j => sheet.GetRow(row).GetCell(j).StringCellValue).ToArray();

    /// <summary>
    /// Data starts at row index 3, after the header rows. Range(3, LastRowNum - 2) covers rows 3
    /// through LastRowNum, so LastRowNum 7 gives rows 3 to 7, and a sheet ending at row 2 gives
    /// none.
    /// </summary>
    private static List<string[]> DataRows(ISheet sheet) => Enumerable.Range(3, sheet.LastRowNum - 2).Select(r => Cells(sheet, r)).ToList();

    /// <summary>A room of factory 2 whose unit is 化验室 (李四, 化验员): a lab, so its unit maps to the empty unit id, which no product has.</summary>
    private Task LabRoomAsync() => WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<StoreRoom, Guid>>().InsertAsync(
        new StoreRoom(Guid.NewGuid(), "L" + Guid.NewGuid().ToString("N")[..8], "lab", Guid.Parse("3a000000-0000-0000-0000-0000000000b2")) { FactoryId = Guid.Parse("3a000000-0000-0000-0000-0000000000c2") }));

    [Fact]
    public async Task GetEnums_lists_the_statistic_types_and_directions()
    {
        // GetEnums is synchronous, so it is wrapped in a completed task to fit CallAsync.
        var enums = await CallAsync<StoreStatisticAppService, StatisticEnumDtos>(s => Task.FromResult(s.GetEnums()));
        // Names come in declaration order, and the second statistic type's description is 按月.
        Assert.Equal(["TimeIncrement", "MonthIncrement", "CumulativeYear"], enums.StatisticTypes.Select(x => x.Name));
        Assert.Equal(["All", "Increase", "Decrease"], enums.Directions.Select(x => x.Name));
        Assert.Equal("按月", enums.StatisticTypes[1].Description);
    }

    [Fact]
    public async Task GetStatic_groups_usage_by_room_location_organization_and_person()
    {
        var moved = await MoveAsync();
        // A window of an hour either side of now covers both forms MoveAsync just created.
        var data = await CallAsync<StoreStatisticAppService, FactoryData>(s => s.GetStatic(new StoreStatisticInputDto
        {
            StartTime = DateTime.Now.AddHours(-1), EndTime = DateTime.Now.AddHours(1)
        }));

        var room = Assert.Single(data.RoomGroupRefers, x => x.RoomName == "Room" + moved.Tag);
        Assert.Equal(("Area" + moved.Tag, "A" + moved.Tag), (room.RoomAreaName, room.RoomAreaCode));
        var row = Assert.Single(room.Data);
        // The room holds one row for the SKU: received 10 and issued -4, with counts of 2, 1 and 1
        // matching one receipt and one issue; row.Id carries the room id.
        Assert.Equal((moved.SkuId, 10m, -4m, 2, 1, 1), (row.ProductSkuID, row.DiffValuleCount, row.minusDiffValues, row.GroupCount, row.GroupDiffValuleCount, row.MinusGroupDiffValuleCount));
        Assert.Equal(("甲醇", "S" + moved.Tag, "P" + moved.Tag, moved.RoomId), (row.ProductCategiryTitle, row.ProductSkuTitle, row.ProductSkuName, row.Id));

        // Organization groups gather issues by the receiving unit, so the -4 lands under 生产部; the
        // person group is named after the user who made the forms.
        var org = Assert.Single(data.OrgGroupRefers, g => g.Data.Any(x => x.ProductSkuID == moved.SkuId && x.ByOrgID == Unit1));
        Assert.Equal("生产部", org.RoomName);
        Assert.Equal(-4m, org.Data.Single(x => x.ProductSkuID == moved.SkuId).minusDiffValues);
        Assert.Equal("管理员", Assert.Single(data.PeopleUserGroupRefers, g => g.Data.Any(x => x.ProductSkuID == moved.SkuId)).Name);
    }

    [Fact]
    public async Task StatisticFactory_totals_in_out_and_closing_overall_and_per_factory()
    {
        var moved = await MoveAsync();
        // spare1Id narrows the totals to one product, given as a string. The window ending today
        // covers both forms, giving 10 in, -4 out and 6 closing, all in factory 1.
        var data = await CallAsync<StoreStatisticAppService, FactoryData>(s => s.StatisticFactory(new StoreStatisticInputDto
        {
            spare1Id = moved.ProductId.ToString(), StartTime = DateTime.Today.AddDays(-1), EndTime = DateTime.Today
        }));

        Assert.Equal((10m, -4m, 6m), (data.statisticTotal.ReceivedTotal, data.statisticTotal.DepartTotal, data.statisticTotal.TotalClosing));
        var factory = Assert.Single(data.ModuleTops);
        Assert.Equal((Factory1, 10m, -4m, 6m), (factory.FactoryId, factory.ReceivedTotal, factory.DepartTotal, factory.TotalClosing));

        // a period starting after the receipt still counts the later issue of the SKU received before it
        var issuedAt = await WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<IRepository<StoreFormProductSkuSnapshoot>>().GetListAsync(x => x.StoreFormId == moved.OutId)).Single().CreationTime);
        var later = await CallAsync<StoreStatisticAppService, FactoryData>(s => s.StatisticFactory(new StoreStatisticInputDto
        {
            spare1Id = moved.ProductId.ToString(), StartTime = issuedAt, EndTime = DateTime.Today
        }));
        Assert.Equal((0m, -4m), (later.statisticTotal.ReceivedTotal, later.statisticTotal.DepartTotal));
        Assert.Equal(-4m, Assert.Single(later.ModuleTops).DepartTotal);
        // the stock received before the start is the opening, and the closing counts it
        Assert.Equal((10m, 6m), (later.statisticTotal.TotalOpening, later.statisticTotal.TotalClosing));
        Assert.Equal((10m, 6m), (later.ModuleTops[0].TotalOpening, later.ModuleTops[0].TotalClosing));
    }

    [Fact]
    public async Task GetHistoryInventoryStatistic_buckets_stock_by_day_month_and_year_per_room_and_merged_rooms()
    {
        var moved = await MoveAsync();
        // A second receipt of 5 into room 1 and a receipt of 3 into a second room of factory 1
        // give the merged series two rooms.
        var in2 = await InAsync(moved.ProductId, moved.RoomId, moved.ShelfId, 5);
        var (room2, shelf2) = await AddRoomAsync(moved.Tag + "2");
        var inRoom2 = await InAsync(moved.ProductId, room2, shelf2, 3);
        await SetCreationTimeAsync(moved.InId, new DateTime(2025, 1, 10, 10, 0, 0)); // room 1: +10 → 10
        await SetCreationTimeAsync(inRoom2.Id, new DateTime(2025, 1, 11, 8, 0, 0));  // room 2: +3 → 3
        await SetCreationTimeAsync(moved.OutId, new DateTime(2025, 1, 12, 9, 0, 0)); // room 1: -4 → 6
        await SetCreationTimeAsync(in2.Id, new DateTime(2025, 1, 12, 15, 0, 0));     // room 1: +5 → 11

        // Room 1 alone forms the room series, and rooms 1 and 2 together form one merged series;
        // the calls differ only in bucket type, direction and window.
        StoreStatisticInputDto Input(StatisticTypeEnum type, DirectionEnum direction, DateTime start, DateTime end) => new()
        {
            ProductId = moved.ProductId, RoomIds = [moved.RoomId], MergeRoomIds = [[moved.RoomId, room2]],
            StatisticType = type, Direction = direction, StartTime = start, EndTime = end
        };
        DateTime d10 = new(2025, 1, 10), d13 = new(2025, 1, 13), jan = new(2025, 1, 1);

        // Daily buckets from the 10th to the 13th, end day included, give four values of closing
        // stock. Room 1 reads 10, 10, 10-4+5 = 11, 11. The merged series adds room 2's 3 from the
        // 11th: 10, 13, 14, 14.
        var all = await HistoryAsync(Input(StatisticTypeEnum.TimeIncrement, DirectionEnum.All, d10, d13));
        var room = Assert.Single(all.RoomDatas);
        Assert.Equal((moved.RoomId, moved.ProductId), (room.RoomId, room.ProductId));
        Assert.Equal([10m, 10m, 11m, 11m], Nums(room.FactoryDatas));
        Assert.Equal((d10, d10.AddDays(1)), (room.FactoryDatas[0].StartTime, room.FactoryDatas[0].EndTime));
        Assert.Equal([10m, 13m, 14m, 14m], Nums(Assert.Single(all.MergeDatas).FactoryDatas));

        // Increase keeps only receipts per day: room 1 gets 10 on the 10th and 5 on the 12th, and
        // the merged series also gets 3 on the 11th. Decrease keeps only the -4 issue on the 12th.
        var increase = await HistoryAsync(Input(StatisticTypeEnum.TimeIncrement, DirectionEnum.Increase, d10, d13));
        Assert.Equal([10m, 0m, 5m, 0m], Nums(increase.RoomDatas[0].FactoryDatas));
        Assert.Equal([10m, 3m, 5m, 0m], Nums(increase.MergeDatas[0].FactoryDatas));
        var decrease = await HistoryAsync(Input(StatisticTypeEnum.TimeIncrement, DirectionEnum.Decrease, d10, d13));
        Assert.Equal([0m, 0m, -4m, 0m], Nums(decrease.RoomDatas[0].FactoryDatas));
        // a start at noon: the later days still run from midnight, so the issue at 9:00 counts
        Assert.Equal([0m, 0m, -4m, 0m], Nums((await HistoryAsync(Input(StatisticTypeEnum.TimeIncrement, DirectionEnum.Decrease, d10.AddHours(12), d13))).RoomDatas[0].FactoryDatas));

        // Monthly buckets from January 1 to February 1 give two values. January closes at 11 and
        // February, without movement, stays at 11; January's receipts sum to 10 + 5 = 15.
        Assert.Equal([11m, 11m], Nums((await HistoryAsync(Input(StatisticTypeEnum.MonthIncrement, DirectionEnum.All, jan, jan.AddMonths(1)))).RoomDatas[0].FactoryDatas));
        Assert.Equal([15m, 0m], Nums((await HistoryAsync(Input(StatisticTypeEnum.MonthIncrement, DirectionEnum.Increase, jan, jan.AddMonths(1)))).RoomDatas[0].FactoryDatas));
        // CumulativeYear gives one bucket for the year: merged closing 14, and the year's issues
        // total -4.
        Assert.Equal([14m], Nums((await HistoryAsync(Input(StatisticTypeEnum.CumulativeYear, DirectionEnum.All, jan, jan.AddMonths(5)))).MergeDatas[0].FactoryDatas));
        Assert.Equal([-4m], Nums((await HistoryAsync(Input(StatisticTypeEnum.CumulativeYear, DirectionEnum.Decrease, jan, jan.AddMonths(5)))).RoomDatas[0].FactoryDatas));
    }

    [Fact]
    public async Task ExportDanger_writes_the_register_per_factory_with_issued_stock_beside_rooms_without_unit_and_two_rooms_of_a_factory()
    {
        // A room without organization unit adds no register row, here in factory 1.
        await NoUnitRoomAsync();
        // factory 2 with only a room without unit gets no row
        await NoUnitRoomAsync(Guid.Parse("3a000000-0000-0000-0000-0000000000c2"));
        // Exporting factory 2 alone yields no data rows, only the header rows.
        Assert.Empty(DataRows(Decode(await CallAsync<DangerousExportAppService, string>(s => s.ExportDanger(new DangerousProductExportADto { FactoryIds = [Guid.Parse("3a000000-0000-0000-0000-0000000000c2")] }, null)))));
        await LabRoomAsync();
        // Methanol's product carries Unit1 and acid's has none. A second room of factory 1 and the
        // link of both issues to a check form put the issued stock beside the factory row.
        var methanol = await MoveAsync(true);
        var acid = await MoveAsync(category: "硫酸", typeCode: "UN1830");
        await AddRoomAsync(methanol.Tag + "2");
        await LinkCheckFormAsync(methanol.OutId, acid.OutId);

        // factory 2 (a lab without product) gets no row, factory 1 its row, then the issued stock with each SKU's own product
        var sheet = Decode(await CallAsync<DangerousExportAppService, string>(s => s.ExportDanger(new DangerousProductExportADto { FactoryIds = [Guid.Parse("3a000000-0000-0000-0000-0000000000c2"), Factory1] }, null)));
        // Columns run factory, 生产部, UN number, category, the product's own unit (blank for acid),
        // hazard and packing. The factory row comes first and an issued-stock row repeats it.
        string[] expected = ["一号工厂", "生产部", "UN1230", "甲醇", "生产部", "易燃", "桶"];
        var rows = DataRows(sheet);
        Assert.Equal(expected, rows[0]);
        Assert.Contains(expected, rows.Skip(1));
        Assert.Contains(["一号工厂", "生产部", "UN1830", "硫酸", "", "易燃", "桶"], rows);
    }

    [Fact]
    public async Task ExportChemistry_writes_the_register_per_store_room()
    {
        var methanol = await MoveAsync(true);
        var acid = await MoveAsync(category: "硫酸", typeCode: "UN1830");
        // Here methanol's receipt is linked too, besides both issues.
        await LinkCheckFormAsync(methanol.InId, methanol.OutId, acid.OutId);
        var noUnit = await NoUnitRoomAsync();
        // a room whose unit has no product gets no row
        var noProduct = await WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<IRepository<StoreRoom, Guid>>()
            .InsertAsync(new StoreRoom(Guid.NewGuid(), "E" + methanol.Tag, "empty", Guid.NewGuid()) { FactoryId = Factory1 })).Id);

        // Stores lists the empty and no-unit rooms among the two MoveAsync rooms; only the latter
        // produce rows, and row 3, the first data row, is methanol's.
        var sheet = Decode(await CallAsync<DangerousExportAppService, string>(s => s.ExportChemistry(
            new DangerousProductExportDto { Stores = [noProduct, methanol.RoomId, noUnit, acid.RoomId], FactoryIds = [Factory1] }, null)));
        // The first column joins room name and room code with a dash.
        string[] expected = ["Room" + methanol.Tag + "-R" + methanol.Tag, "生产部", "UN1230", "甲醇", "生产部", "易燃", "桶"];
        Assert.Equal(expected, Cells(sheet, 3));
        var rows = DataRows(sheet);
        // Of the five data rows, three repeat the methanol row exactly, and one is acid's with a
        // blank product-unit column.
        Assert.Equal(5, rows.Count);
        Assert.Equal(3, rows.Count(x => x.SequenceEqual(expected)));
        Assert.Contains(["Room" + acid.Tag + "-R" + acid.Tag, "生产部", "UN1830", "硫酸", "", "易燃", "桶"], rows);

        // no job type names the lab: no room is a lab, and the export still runs
        App.Configuration["MakerData:JsrTypes:0:Value"] = "质检";
        try
        {
            Assert.Equal(expected, Cells(Decode(await CallAsync<DangerousExportAppService, string>(s => s.ExportChemistry(new DangerousProductExportDto { Stores = [methanol.RoomId], FactoryIds = [Factory1] }, null))), 3));
        }
        finally
        {
            App.Configuration["MakerData:JsrTypes:0:Value"] = "化验";
        }
    }
}
