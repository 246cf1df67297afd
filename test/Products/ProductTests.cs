/*
 * Tests the product side of spare-part management from end to end: units, products with child
 * products, batch import, deletion rules, QR and product codes, stock built up by in-store and
 * out-store forms, SKUs, expiry and Excel exports. Helpers at the top make a two-level unit, a
 * product with optional children, a room with one shelf, and an in-store form. Most tests chain
 * them in that order, unit then product then room then forms, because each step needs the ids of
 * the one before. Random 8-character names keep each test's data apart in the shared store, and
 * several list calls filter on those names or ids for that reason.
 */
using Jalrinix.SparePartManagement.ProductCoding;
using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.ProductStocks;
using Jalrinix.SparePartManagement.ProductStocks.Dtos;
using Jalrinix.SparePartManagement.RoomStocks;
using Jalrinix.SparePartManagement.RoomStocks.Dtos;
using Jalrinix.SparePartManagement.Settings;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Suppliers;
using Jalrinix.SparePartManagement.Units;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.SettingManagement;
using Xunit;

namespace Jalrinix.SparePartManagement.Products;

public class ProductTests(SparePartManagementTestFixture fixture) : SparePartManagementTestBase(fixture)
{
    /// <summary>
    /// Eight hex characters of a new GUID, used as a unique suffix or code.
    /// </summary>
    private static string NewName() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// A root unit "box…" and its child unit "piece" (10 a box); returns the child's id.
    /// </summary>
    private async Task<Guid> CreateUnitAsync()
    {
        var box = "box" + NewName();
        // The box is created first because the child unit needs the box's id, which only
        // GetUnitData exposes, keyed by name.
        await CallAsync<UnitRelationAppService>(s => s.CreateUnit(new UnitCreateDto { UnitName = box }));
        var data = await CallAsync<UnitRelationAppService, Dictionary<string, Guid>>(s => s.GetUnitData());
        // The rate 1.2 becomes part of the child's key in GetUnitData.
        await CallAsync<UnitRelationAppService>(s => s.CreateUnit(new UnitCreateDto { UnitName = "piece", Rate = 1.2, ParentUnitId = data[box] }));
        data = await CallAsync<UnitRelationAppService, Dictionary<string, Guid>>(s => s.GetUnitData());
        // The child is keyed as "1<box>=<rate><name>"; for box "boxab12cd34" the key is
        // "1boxab12cd34=1.2piece".
        return data[$"1{box}=1.2piece"];
    }

    /// <summary>
    /// A null code leaves code generation to the service. Each child gets the same unit and a name
    /// made from the given prefix plus a random suffix.
    /// </summary>
    private Task<ProductDto> CreateAsync(Guid unit, string? code = null, params string[] children) =>
        CallAsync<ProductsAppService, ProductDto>(s => s.CreateAsync(new ProductCreateDto
        {
            Name = "Pump " + NewName(), ProductCode = code, Specification = "P1", Unit = unit,
            Children = children.Select(x => new ProductCreateDto { Name = x + NewName(), Unit = unit }).ToList()
        }));

    private async Task<List<ProductDto>> GetChildrenAsync(Guid parentId) =>
        (await CallAsync<ProductsAppService, ListResultDto<ProductDto>>(s => s.GetChildrenAsync(new GetChildrenProductDto { ParentId = parentId }))).Items.ToList();

    private Task<ProductDto> GetAsync(Guid id) => CallAsync<ProductsAppService, ProductDto>(s => s.GetAsync(id));

    /// <summary>
    /// Loads the entity in its own unit of work, applies the change directly and saves it,
    /// bypassing the app service. This is how tests set states the service would not allow, such as
    /// a wrong child count.
    /// </summary>
    private Task ChangeProductAsync(Guid id, Action<Product> change) => WithUnitOfWorkAsync(async sp =>
    {
        var repository = sp.GetRequiredService<IProductRepository>();
        var entity = await repository.GetAsync(id);
        change(entity);
        await repository.UpdateAsync(entity);
    });

    /// <summary>
    /// The ids an item needs to be put into or taken from stock: the room and its single shelf.
    /// </summary>
    private record Room(Guid RoomId, Guid ShelfId);

    /// <summary>
    /// Inserts a uniquely coded room and shelf through repositories and turns on both direct
    /// in-store and direct out-store settings for the current tenant. The stock tests read
    /// quantities right after each form with these settings on.
    /// </summary>
    private Task<Room> CreateRoomAsync() => WithUnitOfWorkAsync(async sp =>
    {
        var code = NewName();
        var room = await sp.GetRequiredService<IRepository<StoreRoom, Guid>>().InsertAsync(new StoreRoom(Guid.NewGuid(), "R" + code, "Room " + code));
        var shelf = await sp.GetRequiredService<IRepository<StoreRoomArea, Guid>>()
            .InsertAsync(new StoreRoomArea(Guid.NewGuid(), room.Id, "S" + code, "Shelf", "Room/Shelf " + code));
        var settings = sp.GetRequiredService<ISettingManager>();
        await settings.SetForCurrentTenantAsync(SparePartManagementSettings.InStoreDirectIsEnabled, "true");
        await settings.SetForCurrentTenantAsync(SparePartManagementSettings.OutStoreDirectIsEnabled, "true");
        return new Room(room.Id, shelf.Id);
    });

    /// <summary>
    /// One ReceiveInStore form with a single item on the room's shelf. Items with different
    /// production dates end up as separate SKUs: 5 dated and 2 undated of one product give two SKUs
    /// in the stock test.
    /// </summary>
    private Task InStoreAsync(Guid productId, Room room, decimal num, DateTime? productionDate = null) =>
        CallAsync<StoreFormsAppService, StoreFormDto>(s => s.CreateAsync(new StoreFormCreateDto
        {
            FormType = StoreFormType.ReceiveInStore, Title = "in",
            Items = [new() { ProductId = productId, RoomId = room.RoomId, ShelfId = room.ShelfId, Num = num, ProductionDate = productionDate }]
        }));

    [Fact]
    public async Task Create_generates_the_code_and_sets_the_parent_of_children()
    {
        var unit = await CreateUnitAsync();
        var product = await CreateAsync(unit, null, "seal", "ring");

        // A generated code starts with "BJ", and the children created with the parent get
        // generated codes too.
        Assert.StartsWith("BJ", product.ProductCode);
        var children = await GetChildrenAsync(product.Id);
        Assert.Equal(2, children.Count);
        Assert.All(children, x => Assert.StartsWith("BJ", x.ProductCode));
        var read = await GetAsync(product.Id);
        // UnitDto is expected to be filled on read; the ! tells the compiler so, and the assertion
        // fails if it is not.
        Assert.Equal(unit, read.UnitDto!.Id);
        Assert.Equal(2, read.ChildCount);
        // IsMustReturned is never set by CreateAsync, so it is false.
        Assert.False(read.IsMustReturned);
        // The product is found by scanning its own code.
        Assert.Equal(product.Id, (await CallAsync<ProductsAppService, ProductDto>(s => s.GetByQrCodeAsync(product.ProductCode))).Id);
    }

    [Fact]
    public async Task Create_refuses_a_taken_code_a_duplicate_and_an_unknown_unit()
    {
        var unit = await CreateUnitAsync();
        var product = await CreateAsync(unit, "C" + NewName());

        // The assertions match fragments of the message text, so changing the wording of the
        // messages breaks these tests.
        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(unit, product.ProductCode));
        Assert.Contains("编码", ex.Message);
        // Same name and specification as the existing product with no code given; this is refused
        // as a duplicate even though a new code would be generated.
        ex = await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<ProductsAppService, ProductDto>(s => s.CreateAsync(
            new ProductCreateDto { Name = product.Name, Specification = product.Specification, Unit = unit })));
        Assert.Contains("相同名称", ex.Message);
        // A random GUID is not a known unit.
        ex = await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(Guid.NewGuid()));
        Assert.Contains("单位", ex.Message);
    }

    [Fact]
    public async Task Batch_import_saves_good_rows_and_reports_bad_rows_by_excel_row()
    {
        var unit = await CreateUnitAsync();
        var taken = await CreateAsync(unit, "T" + NewName());
        var code = "B" + NewName();
        // Rows 0 and 1 are valid, with row 1 naming row 0 as its parent. The others fail on an
        // empty code, a code used twice in the batch, a code already taken, an empty unit, and a
        // parent code that does not exist.
        var rows = new List<ProductCreateBatchItemDto>
        {
            new() { ProductCode = code, Name = "Valve " + code, Unit = unit },
            new() { ProductCode = code + "c", Name = "Valve child " + code, Unit = unit, ParentCode = code },
            new() { ProductCode = "", Name = "No code " + code, Unit = unit },
            new() { ProductCode = "D" + code, Name = "Twice " + code, Unit = unit },
            new() { ProductCode = "D" + code, Name = "Twice again " + code, Unit = unit },
            new() { ProductCode = taken.ProductCode, Name = "Taken " + code, Unit = unit },
            new() { ProductCode = "U" + code, Name = "No unit " + code, Unit = Guid.Empty },
            new() { ProductCode = "O" + code, Name = "Orphan " + code, Unit = unit, ParentCode = "X" + code },
        };

        var result = await CallAsync<ProductsAppService, ProductCreateBatchResultDto>(s => s.CreateBatchAsync(new ProductCreateBatchDto { Products = rows }));

        // Errors are keyed by Excel row, which is the list index plus 3: the empty-code row at
        // index 2 reports 5 and the orphan at index 7 reports 10. Both "D" rows are rejected, not
        // just the second.
        Assert.Equal(new[] { 5, 6, 7, 8, 9, 10 }, result.Errors.Keys.OrderBy(x => x));
        var saved = await CallAsync<ProductsAppService, PagedResultDto<ProductWithNavigationPropertiesDto>>(s =>
            s.GetListAsync(new GetProductsInput { FilterText = code }));
        // Only the two valid rows are saved; the filter on code matches code and code+"c".
        Assert.Equal(2, saved.TotalCount);
        var parent = saved.Items.Single(x => x.Product.ProductCode == code).Product;
        // The child in the batch is linked to the parent that was saved in the same batch, and the
        // parent's ChildCount follows.
        Assert.Equal(code + "c", Assert.Single(await GetChildrenAsync(parent.Id)).ProductCode);
        Assert.Equal(1, (await GetAsync(parent.Id)).ChildCount);
        Assert.Equal(parent.Id, (await CallAsync<ProductsAppService, ProductDto>(s => s.GetByQrCodeAsync(code))).Id);
    }

    [Fact]
    public async Task Delete_refuses_products_in_use_and_the_child_count_follows()
    {
        var unit = await CreateUnitAsync();
        var parent = await CreateAsync(unit, null, "a", "b", "c");
        var children = await GetChildrenAsync(parent.Id);

        // A product that still has children cannot be deleted.
        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<ProductsAppService>(s => s.DeleteAsync(parent.Id)));
        Assert.Contains("子备件", ex.Message);

        // Each delete of a child lowers the parent's ChildCount, whether single (3 to 2) or
        // batched (2 to 0).
        await CallAsync<ProductsAppService>(s => s.DeleteAsync(children[0].Id));
        Assert.Equal(2, (await GetAsync(parent.Id)).ChildCount);
        await CallAsync<ProductsAppService>(s => s.DeleteBatchAsync(new DeleteBatchDto { Ids = [children[1].Id, children[2].Id] }));
        Assert.Equal(0, (await GetAsync(parent.Id)).ChildCount);

        var room = await CreateRoomAsync();
        // With no children left, stock alone is enough to block the delete.
        await InStoreAsync(parent.Id, room, 1);
        ex = await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<ProductsAppService>(s => s.DeleteAsync(parent.Id)));
        Assert.Contains("库存", ex.Message);
    }

    [Fact]
    public async Task Update_updates_and_creates_children_and_rebuilds_the_child_count()
    {
        var unit = await CreateUnitAsync();
        var parent = await CreateAsync(unit, null, "old");
        var child = Assert.Single(await GetChildrenAsync(parent.Id));

        // A child entry with an Id updates that child; one without an Id creates a new child. The
        // result is the old child renamed plus one new child, so 2.
        var updated = await CallAsync<ProductsAppService, ProductDto>(s => s.UpdateAsync(parent.Id, new ProductUpdateDto
        {
            Name = parent.Name + " v2", Unit = unit, Specification = parent.Specification,
            Children = [new() { Id = child.Id, Name = child.Name + " v2", Unit = unit }, new() { Name = "new " + NewName(), Unit = unit }]
        }));

        Assert.Equal(parent.Name + " v2", updated.Name);
        var children = await GetChildrenAsync(parent.Id);
        Assert.Equal(2, children.Count);
        Assert.Contains(children, x => x.Name == child.Name + " v2");
        Assert.Equal(2, (await GetAsync(parent.Id)).ChildCount);

        // A wrong count is rebuilt from the children.
        await ChangeProductAsync(parent.Id, x => x.SetChildCount(7));
        await ChangeProductAsync(child.Id, x => x.SetChildCount(3));
        await CallAsync<ProductsAppService>(s => s.UpdateChildCount());
        Assert.Equal(2, (await GetAsync(parent.Id)).ChildCount);
        Assert.Equal(0, (await GetAsync(child.Id)).ChildCount);
    }

    [Fact]
    public async Task Qr_codes_min_stock_must_return_and_lookups()
    {
        var unit = await CreateUnitAsync();
        var product = await CreateAsync(unit);
        var qr = "QR" + NewName();

        // The added QR code resolves back to the product until it is removed.
        await CallAsync<ProductsAppService, ProductDto>(s => s.AddQrCodesAsync(new AddQrCodesInput { ProductId = product.Id, QrCodes = [qr] }));
        Assert.Contains(qr, await CallAsync<ProductsAppService, List<string>>(s => s.GetQrCodesAsync(product.Id)));
        Assert.Equal(product.Id, (await CallAsync<ProductsAppService, ProductDto>(s => s.GetByQrCodeAsync(qr))).Id);
        await CallAsync<ProductsAppService, ProductDto>(s => s.RemoveQrCodesAsync(new RemoveQrCodesInput { ProductId = product.Id, QrCodes = [qr] }));
        // After removal the lookup returns null instead of throwing.
        Assert.Null(await CallAsync<ProductsAppService, ProductDto>(s => s.GetByQrCodeAsync(qr)));

        // An unknown product id is accepted without an exception; only the real product's minimum
        // stock is checked.
        await CallAsync<ProductsAppService>(s => s.UpdateMinStockAsync(new UpdateMinStockDto { ProductId = Guid.NewGuid(), MinStockAmount = 1 }));
        await CallAsync<ProductsAppService>(s => s.UpdateMinStockAsync(new UpdateMinStockDto { ProductId = product.Id, MinStockAmount = 4 }));
        Assert.Equal(4, (await GetAsync(product.Id)).MinStock);

        Assert.False((await CallAsync<ProductsAppService, CheckProductIsMustReturnedOutputDto>(s => s.CheckProductIsMustReturnedAsync(product.Id))).IsMustReturned);
        // The flag is set directly on the entity, since the check above read it as false.
        await ChangeProductAsync(product.Id, x => x.IsMustReturned = true);
        // The supplier's name carries the unique qr suffix, so the filtered lookup finds exactly
        // this one.
        await WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<Supplier, Guid>>()
            .InsertAsync(new Supplier(Guid.NewGuid(), "Lookup supplier " + qr, null, null, null, null)));
        var navigation = await CallAsync<ProductsAppService, ProductWithNavigationPropertiesDto>(s => s.GetWithNavigationPropertiesAsync(product.Id));
        Assert.True(navigation.Product.IsMustReturned);

        var lookup = await CallAsync<ProductsAppService, PagedResultDto<LookupDto<Guid?>>>(s =>
            s.GetSupplierLookupAsync(new LookupRequestDto { Filter = qr, MaxResultCount = 5 }));
        Assert.Equal(1, lookup.TotalCount);
        Assert.Equal("Lookup supplier " + qr, lookup.Items[0].DisplayName);
    }

    [Fact]
    public async Task Stock_skus_and_lists_follow_the_in_store_forms()
    {
        var unit = await CreateUnitAsync();
        var parent = await CreateAsync(unit, null, "child");
        var child = Assert.Single(await GetChildrenAsync(parent.Id));
        var room = await CreateRoomAsync();
        // Parent: 5 dated two years ago and 2 undated, which become two SKUs. Child: 3. All go
        // onto the same shelf.
        await InStoreAsync(parent.Id, room, 5, DateTime.Today.AddYears(-2));
        await InStoreAsync(parent.Id, room, 2);
        await InStoreAsync(child.Id, room, 3);

        var stock = await CallAsync<ProductStockAppService, ProductStockDto>(s => s.GetByProductIdAsync(parent.Id));
        // The total for the parent is 5+2=7; the child's 3 is not added in.
        Assert.Equal(7, stock.TotalQuantity);
        var roomStocks = await CallAsync<RoomStockAppService, ListResultDto<RoomStockDto>>(s =>
            s.GetListAsync(new RoomStockGetInput { RoomId = room.RoomId }));
        // One room-stock row per product: 3 for the child and 7 for the parent.
        Assert.Equal(new[] { 3m, 7m }, roomStocks.Items.Select(x => x.Quantity).OrderBy(x => x));
        var inRooms = await CallAsync<ProductsAppService, ListResultDto<ProductStockWithRoomDto>>(s =>
            s.GetProductStockInRoomsAsync(new GetProductStockInRoomsInput { ProductId = parent.Id, RoomIds = [room.RoomId] }));
        Assert.Equal(7, Assert.Single(inRooms.Items).Num);
        var childStocks = await CallAsync<ProductsAppService, ListResultDto<ProductStockWithRoomDto>>(s =>
            s.GetChildrenProductStockInRoomAreaAsync(new GetChildrenProductStockInRoomAreaInput { ParentProductId = parent.Id, RoomAreaId = room.ShelfId }));
        // Child stock on the parent's shelf is the child's 3.
        Assert.Equal(3, Assert.Single(childStocks.Items).Num);

        var skus = await CallAsync<ProductSkusAppService, PagedResultDto<ProductSkuDto>>(s =>
            s.GetListAsync(new GetProductSkusInput { ProductId = parent.Id, IgnoreEmpty = true }));
        // IgnoreEmpty keeps only SKUs with stock; the dated and undated lots make two.
        Assert.Equal(2, skus.TotalCount);
        var grouped = await CallAsync<ProductSkusAppService, ListResultDto<ProductSkuWithoutProductDateDto>>(s =>
            s.GetListGroupByAreaAsync(new GetProductSkusWithoutPageInput { ProductId = parent.Id }));
        // Grouping by area merges both of the parent's SKUs on the one shelf into 7.
        Assert.Equal(7, Assert.Single(grouped.Items).Num);
        var undated = skus.Items.Single(x => !x.ProductionDate.HasValue);
        // The undated SKU's children are the child product's SKU of 3 on the same shelf.
        var childSkus = await CallAsync<ProductSkusAppService, ListResultDto<ProductSkuDto>>(s => s.GetChildrenAsync(undated.Id));
        Assert.Equal(3, Assert.Single(childSkus.Items).Num);

        // A one-year warranty makes the SKU produced two years ago expired.
        await ChangeProductAsync(parent.Id, x => { x.Warranty = 1; x.WarrantyType = WarrantyType.年; });
        await CallAsync<ProductSkusInitAppService>(s => s.InitExpiredDate());
        var expired = await CallAsync<ProductsAppService, PagedResultDto<ProductWithNavigationPropertiesDto>>(s =>
            s.GetListAsync(new GetProductsInput { RoomId = room.RoomId, IsExpired = true }));
        // Only the parent is expired, and only its dated SKU: two years old against a one-year
        // warranty. The undated SKU is not expired.
        var item = Assert.Single(expired.Items);
        Assert.Equal(parent.Id, item.Product.Id);
        Assert.Single(item.Skus, x => x.IsExpired);

        // Both in-store forms were made today, so a today-to-today range counts 5+2=7 in and
        // nothing out.
        var withForms = await CallAsync<ProductsAppService, PagedResultDto<ProductWithFormsDto>>(s => s.GetListWithFormsAsync(new GetListWithFormsRequestDto
        {
            Begin = DateTime.Today, End = DateTime.Today, RoomId = room.RoomId, Ids = [parent.Id], WithDetails = true, MaxResultCount = 10
        }));
        var row = Assert.Single(withForms.Items);
        Assert.Equal(7, row.InStoreCount);
        Assert.Equal(0, row.OutStoreCount);
        Assert.Equal(7, row.Stock!.TotalQuantity);
        var forms = await CallAsync<ProductsAppService, PagedResultDto<StoreFormWithProductSnapshootDto>>(s =>
            s.GetFormsAsync(new GetProductFormsRequestDto { ProductId = parent.Id, RoomId = room.RoomId }));
        Assert.Equal(2, forms.TotalCount);
        var withSku = await CallAsync<ProductsAppService, PagedResultDto<ProductWithSkuDto>>(s =>
            s.GetListWithSkuAsync(new GetProductsInput { RoomId = room.RoomId, Ids = [parent.Id, child.Id] }));
        // Two SKUs of the parent plus one of the child make 3.
        Assert.Equal(3, withSku.Items.Sum(x => x.Skus.Count));
        var details = await CallAsync<ProductsAppService, PagedResultDto<ProductWithDetailsDto>>(s => s.GetListWithDetailsAsync(new GetListWithDetailsInput
        {
            Ids = [parent.Id], IncludeStocks = true, IncludeStoreFromCount = true, RoomId = room.RoomId
        }));
        Assert.Equal(7, Assert.Single(details.Items).Stock!.TotalQuantity);

        // A SKU without a shelf has the shelf-less SKUs of the child products as children.
        var shelfless = await WithUnitOfWorkAsync(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<ProductSku, Guid>>();
            var childSku = new ProductSku(Guid.NewGuid(), child.Id, room.RoomId, null, null, null);
            childSku.ChangeNum(4);
            await repository.InsertAsync(childSku);
            return (await repository.InsertAsync(new ProductSku(Guid.NewGuid(), parent.Id, room.RoomId, null, null, null))).Id;
        });
        Assert.Equal(4, Assert.Single((await CallAsync<ProductSkusAppService, ListResultDto<ProductSkuDto>>(s => s.GetChildrenAsync(shelfless))).Items).Num);
    }

    [Fact]
    public async Task Out_store_without_a_sku_takes_the_oldest_skus_first_and_a_shortage_makes_a_draft()
    {
        var unit = await CreateUnitAsync();
        var product = await CreateAsync(unit);
        var room = await CreateRoomAsync();
        // Two lots: 2 undated and 5 dated a month ago.
        await InStoreAsync(product.Id, room, 2);
        await InStoreAsync(product.Id, room, 5, DateTime.Today.AddMonths(-1));
        // The out item names no SKU and no shelf, so the service picks the SKUs itself.
        Task<StoreFormDto> OutStoreAsync(decimal num) => CallAsync<StoreFormsAppService, StoreFormDto>(s => s.CreateWithoutAuthAsync(new StoreFormCreateDto
        {
            FormType = StoreFormType.SendOutStore, Title = "out",
            Items = [new() { ProductId = product.Id, RoomId = room.RoomId, Num = num }]
        }));

        var form = await OutStoreAsync(6);
        Assert.False(form.IsDraft);
        // The dated lot of 5 is taken first and the remaining 1 comes from the undated lot,
        // leaving 7-6=1.
        Assert.Equal(new[] { 5m, 1m }, form.Items.Select(x => x.Num));
        Assert.Equal(1, (await CallAsync<ProductStockAppService, ProductStockDto>(s => s.GetByProductIdAsync(product.Id))).TotalQuantity);

        // A cancelled form counts neither in nor out.
        await CallAsync<StoreFormsAppService>(s => s.CancelAsync(form.Id));
        var row = Assert.Single((await CallAsync<ProductsAppService, PagedResultDto<ProductWithFormsDto>>(s =>
            s.GetListWithFormsAsync(new GetListWithFormsRequestDto { Begin = DateTime.Today, End = DateTime.Today, Ids = [product.Id] }))).Items);
        // With the out form cancelled, today's counts are the 7 received and 0 sent out.
        Assert.Equal((7m, 0m), (row.InStoreCount, row.OutStoreCount));
        // 8 is more than the 7 ever received, so the form is kept as a draft rather than rejected.
        Assert.True((await OutStoreAsync(8)).IsDraft);
    }

    [Fact]
    public async Task Codes_are_made_paged_and_resolved()
    {
        var unit = await CreateUnitAsync();
        var product = await CreateAsync(unit);

        // Coding an unknown product is refused.
        await Assert.ThrowsAsync<UserFriendlyException>(() =>
            CallAsync<ProductCodeAppService, ProductCodeDto>(s => s.CodingAsync(new ProductCodingDto { ProductId = Guid.NewGuid(), Count = 1 })));
        await CallAsync<ProductCodeAppService>(s => s.CodingBatchAsync(new ProductCodingBatchDto { Items = [new() { ProductId = product.Id, Count = 2 }] }));
        // Codes accumulate: 2 from the batch plus 1 here gives CodeCount 3.
        var coded = await CallAsync<ProductCodeAppService, ProductCodeDto>(s => s.CodingAsync(new ProductCodingDto { ProductId = product.Id, Count = 1 }));
        Assert.Equal(3, coded.CodeCount);

        // Skipping 1 of the 3 codes leaves 2 on the page.
        var page = await CallAsync<ProductCodeAppService, ProductCodeDto>(s =>
            s.GetListAsync(new GetProductCodeRequestDto { ProductId = product.Id, SkipCount = 1, MaxResultCount = 5 }));
        Assert.Equal(2, page.Items.Count);
        var found = await CallAsync<ProductCodeAppService, ProductDto>(s => s.GetProductByCodeAsync(new GetProductByCodeInput { Code = page.Items[0].Code }));
        Assert.Equal(product.Id, found.Id);
    }

    [Fact]
    public async Task Excel_exports_need_a_token_and_the_template_has_the_drop_downs()
    {
        var unit = await CreateUnitAsync();
        var product = await CreateAsync(unit, "X" + NewName());

        // An unknown token is refused before any file is built.
        await Assert.ThrowsAsync<AbpAuthorizationException>(() => CallAsync<ProductsAppService, IRemoteStreamContent>(s =>
            s.GetListAsExcelFileAsync(new ProductExcelDownloadDto { DownloadToken = "wrong" })));
        var token = await CallAsync<ProductsAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync());
        var file = await CallAsync<ProductsAppService, IRemoteStreamContent>(s =>
            s.GetListAsExcelFileAsync(new ProductExcelDownloadDto { DownloadToken = token.Token, ProductCode = product.ProductCode }));
        var sheet = (await ReadAsync(file)).Workbook.Worksheets[0];
        // Data starts on row 3. Column 2 holds the code and column 8 the unit, shown by name.
        Assert.Equal(product.ProductCode, sheet.Cells[3, 2].Value);
        Assert.Equal("piece", sheet.Cells[3, 8].Value);

        // A new token is fetched before the second download.
        token = await CallAsync<ProductsAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync());
        file = await CallAsync<ProductsAppService, IRemoteStreamContent>(s => s.DownloadListWithFormsAsync(new DownloadListWithFormsDto
        {
            DownloadToken = token.Token, Begin = DateTime.Today, End = DateTime.Today, Ids = [product.Id], MaxResultCount = 10
        }));
        sheet = (await ReadAsync(file)).Workbook.Worksheets[0];
        Assert.Equal(product.ProductCode, sheet.Cells[2, 3].Value);
        // The stock column shows the quantity with the unit name, 0 here since nothing was put in.
        Assert.Equal("0 piece", sheet.Cells[2, 10].Value);

        // Units, suppliers and factories get drop-downs; the empty category list gets none.
        await WithUnitOfWorkAsync(async sp =>
        {
            await sp.GetRequiredService<IRepository<Supplier, Guid>>().InsertAsync(new Supplier(Guid.NewGuid(), "S" + NewName(), null, null, null, null));
            await sp.GetRequiredService<IRepository<ProductFactory, Guid>>().InsertAsync(new ProductFactory(Guid.NewGuid(), "F" + NewName(), null, null, null, null));
        });
        var (bytes, name) = await CallAsync<ProductsAppService, (byte[], string)>(s => s.DownLoadTemplate());
        Assert.Equal("备件导入模板.xlsx", name);
        // Three data validations, one each for units, suppliers and factories.
        Assert.Equal(3, new ExcelPackage(new MemoryStream(bytes)).Workbook.Worksheets[0].DataValidations.Count);
    }

    [Fact]
    public async Task Units_form_a_two_level_tree_and_a_used_unit_is_not_deleted()
    {
        var unit = await CreateUnitAsync();
        var piece = await CallAsync<UnitRelationAppService, UnitDto>(s => s.Get(unit));
        Assert.Equal("piece", piece.UnitName);
        // The child unit carries its parent; the ! asserts that it is set.
        var box = piece.ParentUnit!;
        var tree = await CallAsync<UnitRelationAppService, List<UnitDto>>(s => s.GetUnitTree());
        Assert.Equal(unit, Assert.Single(tree.Single(x => x.Id == box.Id).Children!).Id);

        // Adding the same name with the same rate under the same parent again is refused.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<UnitRelationAppService>(s =>
            s.CreateUnit(new UnitCreateDto { UnitName = "piece", Rate = 1.2, ParentUnitId = box.Id })));
        // The box has a child unit, so it cannot be deleted.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<UnitRelationAppService>(s => s.Delete(box.Id)));
        // Once a product uses the child unit, deleting it is refused as well.
        await CreateAsync(unit);
        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<UnitRelationAppService>(s => s.Delete(unit)));
        Assert.Contains("产品使用", ex.Message);

        await CallAsync<UnitRelationAppService>(s => s.UpdateUnit(new UnitUpdateDto { Id = box.Id, UnitName = box.UnitName + "x", Remark = "r" }));
        Assert.Equal(box.UnitName + "x", (await CallAsync<UnitRelationAppService, UnitDto>(s => s.Get(box.Id))).UnitName);
    }

    [Fact]
    public async Task Skus_are_exported_found_by_asset_code_and_their_snapshots_rebuilt()
    {
        var unit = await CreateUnitAsync();
        var product = await CreateAsync(unit);
        var room = await CreateRoomAsync();
        await InStoreAsync(product.Id, room, 4);
        var asset = "A" + NewName();
        var skuId = await WithUnitOfWorkAsync(async sp =>
        {
            var repository = sp.GetRequiredService<IProductSkuRepository>();
            var sku = (await repository.GetListAsync(x => x.ProductId == product.Id)).Single();
            // Asset codes are kept as one comma-separated string; looking up by just the first one
            // must still find the SKU.
            sku.AssetCodes = asset + ",B1";
            // Lose the SKU's history, which Init rebuilds from its forms.
            await sp.GetRequiredService<IRepository<StoreFormProductSkuSnapshoot>>().DeleteAsync(x => x.ProductSkuId == sku.Id);
            return sku.Id;
        });

        var found = await CallAsync<ProductSkusAppService, ListResultDto<ProductSkuDto>>(s =>
            s.GetProductSkuByAssetCodeAsync(new GetProductSkuByAssetCodeDto { AssetCodes = [asset] }));
        Assert.Equal(product.ProductCode, Assert.Single(found.Items).Product!.ProductCode);
        Assert.Equal(4, (await CallAsync<ProductSkusAppService, ProductSkuDto>(s => s.GetAsync(skuId))).Num);

        await Assert.ThrowsAsync<AbpAuthorizationException>(() => CallAsync<ProductSkusAppService, IRemoteStreamContent>(s =>
            s.GetListAsExcelFileAsync(new ProductSkuExcelDownloadDto { DownloadToken = "wrong" })));
        var token = await CallAsync<ProductSkusAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync());
        var file = await CallAsync<ProductSkusAppService, IRemoteStreamContent>(s =>
            s.GetListAsExcelFileAsync(new ProductSkuExcelDownloadDto { DownloadToken = token.Token, ProductId = product.Id }));
        var sheet = (await ReadAsync(file)).Workbook.Worksheets[0];
        Assert.Equal(product.ProductCode, sheet.Cells[2, 1].Value);

        // Init rebuilds the snapshot from the SKU's single in-store form: the quantity went from 0
        // before to 4 after.
        await CallAsync<ProductSkusInitAppService>(s => s.Init());
        var snapshot = await WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IRepository<StoreFormProductSkuSnapshoot>>().GetListAsync(x => x.ProductSkuId == skuId)).Single());
        Assert.Equal((0m, 4m), (snapshot.BeforeNum, snapshot.AfterNum));

        // An unknown product id is ignored, so only one stock row comes back.
        var stocks = await CallAsync<ProductStockAppService, ListResultDto<ProductStockDto>>(s =>
            s.GetListAsync(new ProductStockRequestInput { ProductIds = [product.Id, Guid.NewGuid()] }));
        Assert.Equal(4, Assert.Single(stocks.Items).TotalQuantity);
    }

    /// <summary>
    /// Copies the remote content into a MemoryStream and opens it as an EPPlus workbook for the
    /// assertions.
    /// </summary>
    private static async Task<ExcelPackage> ReadAsync(IRemoteStreamContent content)
    {
        var stream = new MemoryStream();
        await content.GetStream().CopyToAsync(stream);
        return new ExcelPackage(stream);
    }
}
