/*
 * Exercises DirectScrapAppService end to end against freshly seeded stock. Each test first builds
 * a room, a shelf, a product, a SKU holding 10 and a return form of 6 of that SKU. It then raises
 * scrap requests through Create and reads them back through GetPage, GetById, GetItemPage, the
 * item export and GetByReturnId/GetListAsync. A created request is found again by filtering
 * GetPage on the creating user's id and matching a random title, so rows left by other tests don't
 * interfere. One test swaps the configured current user to a stranger and restores it in a finally
 * block, so later calls run as the usual user again.
 */
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Scrap;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Workflows;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Jalrinix.SparePartManagement.DirectScraps;

public class DirectScrapTests(SparePartManagementTestFixture fixture) : SparePartManagementTestBase(fixture)
{
    /// <summary>
    /// Creator id used to find the requests made by the usual current user; the stranger test
    /// writes it back into CurrentUser:Id, and the creator name shown for it is 管理员.
    /// </summary>
    private static readonly Guid CurrentUserId = Guid.Parse("3a000000-0000-0000-0000-0000000000a1");

    /// <summary>
    /// Handle returned by CreateStockAsync: the random suffix every seeded name carries, the SKU
    /// holding 10, and the return form listing 6 of it.
    /// </summary>
    private record Stock(string Name, Guid SkuId, Guid FormId);

    /// <summary>A SKU of 10 on a shelf, and a return form of 6 of it.</summary>
    private Task<Stock> CreateStockAsync() => WithUnitOfWorkAsync(async sp =>
    {
        // Eight hex characters of a fresh Guid make all names unique per call, so assertions can
        // match rows by name among data left by other tests.
        var name = Guid.NewGuid().ToString("N")[..8];
        var room = await sp.GetRequiredService<IRepository<StoreRoom, Guid>>().InsertAsync(new StoreRoom(Guid.NewGuid(), "R" + name, "Room" + name));
        var shelf = await sp.GetRequiredService<IRepository<StoreRoomArea, Guid>>()
            .InsertAsync(new StoreRoomArea(Guid.NewGuid(), room.Id, "S" + name, "Shelf" + name));
        var product = await sp.GetRequiredService<IRepository<Product, Guid>>()
            .InsertAsync(new Product(Guid.NewGuid()) { Name = "Pump" + name, ProductCode = "P" + name });
        var sku = new ProductSku(Guid.NewGuid(), product.Id, room.Id, shelf.Id, null, null);
        // ChangeNum is applied to a fresh SKU, so its stock starts at 10; the third test later
        // applies -7 to bring it down to 3.
        sku.ChangeNum(10);
        await sp.GetRequiredService<IRepository<ProductSku, Guid>>().InsertAsync(sku);
        // The form is typed ReturnOutStore and its single item counts 6, the returned number that
        // the scrap limit is measured against.
        var form = new StoreForm(Guid.NewGuid()) { Title = "Return" + name, Batch = "B" + name, FormType = StoreFormType.ReturnOutStore, CreatorId = CurrentUserId };
        form.Items.Add(new StoreFormItem(Guid.NewGuid()) { FormId = form.Id, ProductId = product.Id, ProductSkuId = sku.Id, StoreRoomId = room.Id, ShelfId = shelf.Id, Num = 6 });
        await sp.GetRequiredService<IRepository<StoreForm, Guid>>().InsertAsync(form);
        return new Stock(name, sku.Id, form.Id);
    });

    /// <summary>
    /// Creates a one-item scrap request of num for the stock's SKU against its return form, then
    /// finds it by its random title among the requests created by CurrentUserId; MaxResultCount
    /// 1000 keeps it on the first page even when earlier tests left many requests, and Single fails
    /// if the title is missing or repeated.
    /// </summary>
    private async Task<DirectScrapsDto> CreateScrapAsync(Stock stock, decimal num)
    {
        var title = "Scrap" + Guid.NewGuid().ToString("N")[..8];
        await CallAsync<DirectScrapAppService>(s => s.Create(new DirectScrapsCreateOrUpdateDto
        {
            Title = title, ReturnInStoreFormId = stock.FormId,
            Items = [new() { ProductSkuId = stock.SkuId, Num = num, Money = 5, Remark = "broken" }]
        }));
        var page = await CallAsync<DirectScrapAppService, PagedResultDto<DirectScrapsDto>>(s =>
            s.GetPage(new DirectScrapPageRequest { CreateUserId = CurrentUserId, MaxResultCount = 1000 }));
        return page.Items.Single(x => x.Title == title);
    }

    [Fact]
    public async Task Created_request_shows_its_items_with_product_location_and_return_form()
    {
        var stock = await CreateStockAsync();
        var scrap = await CreateScrapAsync(stock, 2);

        // GetById must join the SKU's product, room and shelf, and copy the request's return form
        // id down to each item.
        var dto = await CallAsync<DirectScrapAppService, DirectScrapsDto>(s => s.GetById(scrap.Id));
        Assert.Equal(scrap.Id, dto.Id);
        var item = Assert.Single(dto.Items);
        Assert.Equal(("Pump" + stock.Name, "Room" + stock.Name, "Shelf" + stock.Name, stock.FormId, 2m),
            (item.ProductName, item.RoomName, item.ShelfName, item.ReturnInStoreFormId, item.Num));

        // The item page adds the return form's title and the creator's display name, and
        // TotalCount counts the request's one item.
        var items = await CallAsync<DirectScrapAppService, PagedResultDto<DirectScrapsCreateItemEntityDto>>(s =>
            s.GetItemPage(new DirectScrapPageRequest { Id = scrap.Id }));
        item = Assert.Single(items.Items);
        Assert.Equal(1, items.TotalCount);
        Assert.Equal(("Return" + stock.Name, "管理员"), (item.ReturnInStoreFormTitle, item.CreatorName));

        // The export returns the path of a written workbook; MiniExcel reads it back as ExportData
        // rows, where the position joins room and shelf with a slash and a new request shows as
        // 审核中. The file is deleted afterwards.
        var path = await CallAsync<DirectScrapAppService, string>(s => s.GetItemPageExport(new DirectScrapPageRequest { Id = scrap.Id }));
        var row = Assert.Single(MiniExcel.Query<ExportData>(path).ToList());
        Assert.Equal(($"Room{stock.Name}/Shelf{stock.Name}", "审核中"), (row.Position, row.AuditStatus));
        File.Delete(path);

        // A random creator id has made no requests, so the filter leaves zero rows.
        var others = await CallAsync<DirectScrapAppService, PagedResultDto<DirectScrapsDto>>(s =>
            s.GetPage(new DirectScrapPageRequest { CreateUserId = Guid.NewGuid() }));
        Assert.Equal(0, others.TotalCount);
    }

    [Fact]
    public async Task Item_page_is_paged_and_shows_a_gone_return_form_and_creator_as_blank()
    {
        var stock = await CreateStockAsync();
        var stranger = Guid.NewGuid(); // a user no longer in the user list
        // Create records the creator from the CurrentUser:Id configuration value, so the request
        // is created by an id with no user. The finally block restores the value even when Create
        // throws, so later tests don't run as the stranger.
        App.Configuration["CurrentUser:Id"] = stranger.ToString();
        try
        {
            await CallAsync<DirectScrapAppService>(s => s.Create(new DirectScrapsCreateOrUpdateDto
            {
                Title = "Scrap" + stock.Name, ReturnInStoreFormId = stock.FormId,
                Items = [new() { ProductSkuId = stock.SkuId, Num = 1 }, new() { ProductSkuId = stock.SkuId, Num = 2 }, new() { ProductSkuId = stock.SkuId, Num = 3 }]
            }));
        }
        finally
        {
            App.Configuration["CurrentUser:Id"] = CurrentUserId.ToString();
        }
        var scrap = Assert.Single((await CallAsync<DirectScrapAppService, PagedResultDto<DirectScrapsDto>>(s =>
            s.GetPage(new DirectScrapPageRequest { CreateUserId = stranger }))).Items);
        // Deleting the return form after the request exists leaves its items pointing at a form
        // the service no longer finds.
        await WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<StoreForm, Guid>>().DeleteAsync(stock.FormId));

        // Skipping 1 and taking 1 of the three items (nums 1, 2, 3) yields the second one, num 2,
        // while TotalCount still counts all three. The gone form gives a null title and the
        // unknown creator shows as --.
        var page = await CallAsync<DirectScrapAppService, PagedResultDto<DirectScrapsCreateItemEntityDto>>(s =>
            s.GetItemPage(new DirectScrapPageRequest { Id = scrap.Id, SkipCount = 1, MaxResultCount = 1 }));
        Assert.Equal(3, page.TotalCount);
        var item = Assert.Single(page.Items);
        Assert.Equal((2m, null, "--"), (item.Num, item.ReturnInStoreFormTitle, item.CreatorName));
    }

    [Fact]
    public async Task Can_scrap_the_returned_number_less_approved_scraps_capped_by_stock()
    {
        var stock = await CreateStockAsync();
        await CreateScrapAsync(stock, 1);
        var approved = await CreateScrapAsync(stock, 2);
        // Approving one request directly in the repository bypasses the workflow; only approved
        // requests count as scraped.
        await WithUnitOfWorkAsync(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<DirectScrap, Guid>>();
            var scrap = await repository.GetAsync(approved.Id);
            scrap.FlowStatus = FlowStatus.审核通过;
            await repository.UpdateAsync(scrap);
        });

        // Returned 6 less approved 2 leaves 4 to scrap. The pending request of 1 is not
        // subtracted, and the stock of 10 does not cap the 4.
        var form = await CallAsync<DirectScrapAppService, ScrapStoreFormDto>(s => s.GetByReturnId(stock.FormId));
        var item = Assert.Single(form.Items);
        Assert.Equal((2m, 4m, 10m), (item.ScrapedCount, item.CanScrapNum, item.CurrentStock));
        Assert.Equal(stock.SkuId, item.ProductSku!.Id);

        await WithUnitOfWorkAsync(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<ProductSku, Guid>>();
            var sku = await repository.GetAsync(stock.SkuId);
            // Stock drops from 10 to 3, below the 4 still scrapable, so CanScrapNum is now capped
            // at 3.
            sku.ChangeNum(-7);
            await repository.UpdateAsync(sku);
        });
        // GetListAsync finds the return form by its batch, which is unique per stock, and adds the
        // form creator's name.
        var list = await CallAsync<DirectScrapAppService, PagedResultDto<ScrapStoreFormDto>>(s =>
            s.GetListAsync(new ScrapGetStoreFormsInput { Batch = "B" + stock.Name }));
        Assert.Equal(1, list.TotalCount);
        Assert.Equal(("管理员", 3m), (list.Items[0].CreatorName, Assert.Single(list.Items[0].Items).CanScrapNum));
    }
}
