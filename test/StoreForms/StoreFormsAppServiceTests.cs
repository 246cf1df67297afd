/*
 * Drives the store-form app service through stock posting, the creation rules, location category
 * lists, returns, drafts, allocation without auth, Excel import and export, links to request
 * forms, cancellation and history queries. Each test calls ArrangeAsync for its own product, room
 * and two locations, so room and product filters isolate its rows even though the class shares one
 * database. Stock effects are checked by reading sku, snapshot, inventory, stock and link rows
 * directly after the service calls commit. A test that switches the direct settings off restores
 * them in a finally block for the other tests.
 */
using Jalrinix.AbpExtensions.Core.Files;
using Jalrinix.SparePartManagement.BusinessLinking;
using Jalrinix.SparePartManagement.Inventories;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.ProductStocks;
using Jalrinix.SparePartManagement.RequestForms;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Jalrinix.SparePartManagement.StoreForms;

public class StoreFormsAppServiceTests(SparePartManagementTestFixture fixture) : StoreFormTestBase(fixture)
{
    private Task<PagedResultDto<StoreFormDto>> GetListAsync(GetStoreFormsInput input) =>
        CallAsync<StoreFormsAppService, PagedResultDto<StoreFormDto>>(s => s.GetListAsync(input));

    private Task<StoreFormDto> GetAsync(Guid id) => CallAsync<StoreFormsAppService, StoreFormDto>(s => s.GetAsync(id));

    [Fact]
    public async Task In_and_out_forms_post_stock_with_snapshots_and_inventory()
    {
        var arranged = await ArrangeAsync();
        var in1 = await CreateAsync(InForm(arranged, 10));
        await CreateAsync(InForm(arranged, 5));
        var sku = Assert.Single(await GetSkusAsync(arranged.ProductId));
        // Two in forms of 10 and 5 at the same location land in one sku holding 15.
        Assert.Equal(15, sku.Num);
        Assert.Equal(StoreFormStatus.Received, in1.Status);

        var out1 = await CreateAsync(OutForm(arranged, sku.Id, 4));
        // Sending out 4 lowers the sku to 11.
        Assert.Equal(11, Assert.Single(await GetSkusAsync(arranged.ProductId)).Num);
        Assert.Equal(StoreFormStatus.SendOut, out1.Status);
        var snap = Assert.Single(await GetRowsAsync<StoreFormProductSkuSnapshoot>(x => x.StoreFormId == out1.Id));
        // The snapshot records the sku before and after, 15 and 11, with a difference of -4. The
        // inventory row holds the positive 4 with an OutStore type.
        Assert.Equal((15m, 11m, -4m), (snap.BeforeNum, snap.AfterNum, snap.DiffValue));
        var inventory = Assert.Single(await GetRowsAsync<Inventory>(x => x.StoreFormId == out1.Id));
        Assert.Equal((InventoryOperateType.OutStore, 4m), (inventory.OperateType, inventory.Num));
        // Stock at product level and the product snapshot follow the same figure of 11.
        Assert.Equal(11, Assert.Single(await GetRowsAsync<ProductStock>(x => x.ProductId == arranged.ProductId)).TotalQuantity);
        Assert.Equal(11, Assert.Single(await GetRowsAsync<StoreFormProductSnapshoot>(x => x.StoreFormId == out1.Id)).AfterNum);

        // stock short: refused and nothing of the form stays
        await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(OutForm(arranged, sku.Id, 100)));
        // The refused out form of 100 leaves the sku at 11.
        Assert.Equal(11, Assert.Single(await GetSkusAsync(arranged.ProductId)).Num);
        // The room lists three forms: the two in forms and the out form. The refused one is not
        // counted.
        Assert.Equal(3, (await GetListAsync(new GetStoreFormsInput { RoomId = arranged.RoomId })).TotalCount);
    }

    [Fact]
    public async Task Create_refuses_what_the_rules_forbid()
    {
        var arranged = await ArrangeAsync();
        // A Check form is refused through Create.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(new StoreFormCreateDto { FormType = StoreFormType.Check, Items = InForm(arranged, 1).Items }));
        var noShelf = InForm(arranged, 1);
        noShelf.Items[0].ShelfId = null;
        // An in item without an area fails with this exact message.
        Assert.Equal("请指定库位！", (await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(noShelf))).Message);
        // A send-out whose item has no sku is refused.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(new StoreFormCreateDto { FormType = StoreFormType.SendOutStore, Items = InForm(arranged, 1).Items }));

        var sku = (await CreateAsync(InForm(arranged, 3))).Items[0].ProductSkuId!.Value;
        // A return with no source form is refused, and so is a send-out that points at an unknown
        // form.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(OutForm(arranged, sku, 1, StoreFormType.ReturnOutStore)));
        var withForm = OutForm(arranged, sku, 1);
        withForm.StoreFormId = Guid.NewGuid();
        await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(withForm));

        // With direct in and out switched off, plain in and out forms are refused. The settings
        // are tenant-wide and shared by the class, hence the finally block.
        await WithUnitOfWorkAsync(sp => SetDirectAsync(sp, false));
        try
        {
            await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(InForm(arranged, 1)));
            await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(OutForm(arranged, sku, 1)));
            // a form of a request form needs no direct setting, but one request form has one draft only
            var byRequest = InForm(arranged, 1, isDraft: true);
            byRequest.RequestFormId = Guid.NewGuid();
            await CreateAsync(byRequest);
            // A second create with the same RequestFormId is refused with the duplicate message.
            Assert.Equal("请勿重复操作！", (await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(byRequest))).Message);
        }
        finally
        {
            await WithUnitOfWorkAsync(sp => SetDirectAsync(sp, true));
        }
    }

    [Fact]
    public async Task Location_category_whitelist_is_checked()
    {
        // Two categories are created. The product goes in the second one, and only the first one
        // is added to the first location's list.
        var (allowed, other) = await WithUnitOfWorkAsync(async sp =>
        {
            var repo = sp.GetRequiredService<IRepository<ProductCategory, Guid>>();
            var c1 = await repo.InsertAsync(new ProductCategory(Guid.NewGuid(), "C1", null, null, null, null, null, null, default));
            var c2 = await repo.InsertAsync(new ProductCategory(Guid.NewGuid(), "C2", null, null, null, null, null, null, default));
            return (c1.Id, c2.Id);
        });
        var arranged = await ArrangeAsync(categoryId: other);
        await WithUnitOfWorkAsync(async sp =>
        {
            var areas = sp.GetRequiredService<IRepository<StoreRoomArea, Guid>>();
            var area = await areas.GetAsync(arranged.ShelfId);
            area.AddProductCategory(allowed);
            await areas.UpdateAsync(area);
        });
        // The first location now lists only a different category, so the in form is refused there.
        // The second location has no list and accepts the form.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(InForm(arranged, 1)));
        await CreateAsync(InForm(arranged, 1, arranged.Shelf2Id));
    }

    [Fact]
    public async Task Return_form_marks_the_out_items_returned_and_links_the_forms()
    {
        var arranged = await ArrangeAsync();
        var sku = (await CreateAsync(InForm(arranged, 10))).Items[0].ProductSkuId!.Value;
        var outForm = OutForm(arranged, sku, 3);
        // Marking the out item must-return makes the form need a return, and it then appears under
        // ReturnState 1.
        outForm.Items[0].IsMustReturned = true;
        var out1 = await CreateAsync(outForm);
        Assert.True(out1.IsNeedReturn);
        Assert.Single((await GetListAsync(new GetStoreFormsInput { ReturnState = 1, RoomId = arranged.RoomId })).Items);

        var ret = OutForm(arranged, sku, 3, StoreFormType.ReturnOutStore);
        ret.StoreFormId = out1.Id;
        ret.Items[0].StoreFormItemId = out1.Items[0].Id;
        // The return points at the out form and at its item.
        var ret1 = await CreateAsync(ret);

        // Stock goes in 10, out 3 and back 3, giving 10 again.
        Assert.Equal(10, Assert.Single(await GetSkusAsync(arranged.ProductId)).Num);
        var returned = await GetAsync(out1.Id);
        Assert.True(returned.IsReturned && returned.Items[0].IsReturned);
        // One link runs from the return form as source to the out form as target.
        Assert.Single(await GetRowsAsync<BusinessLink>(x => x.SourceId == ret1.Id.ToString() && x.TargetId == out1.Id.ToString()));
        // The out form is now listed under ReturnState 2 and no longer under 1.
        Assert.Equal(out1.Id, Assert.Single((await GetListAsync(new GetStoreFormsInput { ReturnState = 2, RoomId = arranged.RoomId })).Items).Id);
        Assert.Empty((await GetListAsync(new GetStoreFormsInput { ReturnState = 1, RoomId = arranged.RoomId })).Items);

        // a voided material return takes back the out-form's material-return flag
        var material = OutForm(arranged, sku, 2, StoreFormType.OutStoreMaterial);
        material.Items[0].IsMustReturned = true;
        var out2 = await CreateAsync(material);
        var ret2 = OutForm(arranged, sku, 2, StoreFormType.ReturnOutStoreMaterial);
        (ret2.StoreFormId, ret2.ReturnIsCompleted, ret2.Items[0].StoreFormItemId) = (out2.Id, true, out2.Items[0].Id);
        var back = await CreateAsync(ret2);
        Assert.True((await GetAsync(out2.Id)).IsReturnedMaterial);
        // Cancelling the material return clears the out form's flag again.
        await CallAsync<StoreFormsAppService>(s => s.CancelAsync(back.Id));
        Assert.False((await GetAsync(out2.Id)).IsReturnedMaterial);
        // Stock traced: from 10, out 2 gives 8, back 2 gives 10, and the cancelled return brings
        // it to 8.
        Assert.Equal(8, Assert.Single(await GetSkusAsync(arranged.ProductId)).Num);
    }

    [Fact]
    public async Task Draft_is_updated_then_posted_and_forms_are_deleted()
    {
        var arranged = await ArrangeAsync();
        var draftInput = InForm(arranged, 2, isDraft: true);
        // Only the item of the second InForm is taken, so the draft holds two items: 2 at the
        // first location and 1 at the second.
        draftInput.Items.Add(InForm(arranged, 1, arranged.Shelf2Id).Items[0]);
        var draft = await CreateAsync(draftInput);
        // A draft posts no stock, so no sku exists yet.
        Assert.Empty(await GetSkusAsync(arranged.ProductId));

        var update = new StoreFormUpdateDto { FormType = StoreFormType.ReceiveInStore, Title = "改", Items = InForm(arranged, 7).Items };
        update.Items[0].Id = draft.Items[0].Id;
        // The update names only the first item, now 7, and leaves the draft flag unset. The form
        // is posted with that one item, 7 goes into stock, and the item keeps its id.
        var posted = await CallAsync<StoreFormsAppService, StoreFormDto>(s => s.UpdateAsync(draft.Id, update));
        Assert.Equal(7, Assert.Single(await GetSkusAsync(arranged.ProductId)).Num);
        Assert.Equal(draft.Items[0].Id, Assert.Single(posted.Items).Id);
        Assert.Equal(draft.Items[0].Id, Assert.Single((await GetAsync(draft.Id)).Items).Id);
        // A posted form can't be updated again.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<StoreFormsAppService, StoreFormDto>(s => s.UpdateAsync(draft.Id, update)));

        await CallAsync<StoreFormsAppService>(s => s.DeleteAsync(draft.Id));
        // The delete is soft: GetAsync still returns the form, flagged deleted, with its item.
        var deleted = await GetAsync(draft.Id);
        Assert.True(deleted.IsDeleted);
        Assert.Single(deleted.Items);

        var more = await CreateAsync(InForm(arranged, 1, isDraft: true));
        await CallAsync<StoreFormsAppService>(s => s.DeleteBatchAsync(new DeleteBatchDto { Ids = [more.Id] }));
        // After the single delete and the batch delete, the room lists no receive forms.
        Assert.Equal(0, (await GetListAsync(new GetStoreFormsInput { RoomId = arranged.RoomId, FormTypes = [StoreFormType.ReceiveInStore] })).TotalCount);

        var byRequest = InForm(arranged, 1, isDraft: true);
        byRequest.RequestFormId = Guid.NewGuid();
        var requested = await CreateAsync(byRequest);
        // A form created from a request form can't be deleted.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<StoreFormsAppService>(s => s.DeleteAsync(requested.Id)));
    }

    [Fact]
    public async Task CreateWithoutAuth_allocates_skus_and_keeps_a_short_form_draft()
    {
        var arranged = await ArrangeAsync();
        await CreateAsync(InForm(arranged, 5));
        // Five units go to each location, giving two skus.
        await CreateAsync(InForm(arranged, 5, arranged.Shelf2Id));
        var input = new StoreFormCreateDto
        {
            FormType = StoreFormType.SendOutStore,
            Items = [new StoreFormItemCreateDto { ProductId = arranged.ProductId, RoomId = arranged.RoomId, Num = 8 }]
        };
        // The input names only the room and the product, so the 8 is split over both skus. That
        // gives two items and leaves 10 - 8 = 2.
        var out1 = await CallAsync<StoreFormsAppService, StoreFormDto>(s => s.CreateWithoutAuthAsync(input));
        Assert.False(out1.IsDraft);
        Assert.Equal(2, out1.Items.Count);
        Assert.Equal(2, (await GetSkusAsync(arranged.ProductId)).Sum(x => x.Num));

        input.Items = [new StoreFormItemCreateDto { ProductId = arranged.ProductId, RoomId = arranged.RoomId, Num = 10 }];
        // Ten more can't be met from the 2 left, so the form stays a draft and the stock stays at
        // 2.
        Assert.True((await CallAsync<StoreFormsAppService, StoreFormDto>(s => s.CreateWithoutAuthAsync(input))).IsDraft);
        Assert.Equal(2, (await GetSkusAsync(arranged.ProductId)).Sum(x => x.Num));
    }

    [Fact]
    public async Task Import_template_lists_locations_and_rows_make_one_in_form()
    {
        var arranged = await ArrangeAsync();
        var template = await CallAsync<StoreFormsAppService, FileDto>(s => s.GetImportTemplateAsync());
        using (var package = new ExcelPackage(new FileInfo(template.FilePath)))
        {
            // The template's location sheet carries codes in column 3, scanned from row 3 onwards.
            var sheet = package.Workbook.Worksheets["库房库位数据"];
            Assert.Contains(Enumerable.Range(3, sheet.Dimension.End.Row), r => sheet.Cells[r, 3].Text == arranged.ShelfCode);
        }

        var bad = await CallAsync<StoreFormsAppService, ImportStoreFromItemResultDto>(s => s.ImportAsync(
            [new ImportStoreFromItemInput { ProductCode = "none", RoomCode = arranged.RoomCode, RoomAreaCode = arranged.ShelfCode, Num = 1 }]));
        Assert.False(bad.Successed);
        // An unknown product code makes the import fail with one error that names the row.
        Assert.Equal("第3行备件不存在！", Assert.Single(bad.Errors));

        var good = await CallAsync<StoreFormsAppService, ImportStoreFromItemResultDto>(s => s.ImportAsync(
            [new ImportStoreFromItemInput { ProductCode = arranged.ProductCode, RoomCode = arranged.RoomCode, RoomAreaCode = arranged.ShelfCode, Num = 6 }]));
        Assert.True(good.Successed);
        // A valid row posts one in form of 6.
        Assert.Equal(6, Assert.Single(await GetSkusAsync(arranged.ProductId)).Num);
    }

    [Fact]
    public async Task Form_history_of_a_product_is_written_to_its_template()
    {
        var arranged = await ArrangeAsync();
        var twoShelves = InForm(arranged, 4);
        twoShelves.Items.Add(InForm(arranged, 10, arranged.Shelf2Id).Items[0]);
        // One in form holds 4 at the first location and 10 at the second. The out of 1 draws from
        // the first item's sku.
        var sku = (await CreateAsync(twoShelves)).Items[0].ProductSkuId!.Value;
        await CreateAsync(OutForm(arranged, sku, 1));
        var file = await CallAsync<StoreFormsAppService, FileDto>(s =>
            s.GetFormHistoryAsExcelFileAsync(new StoreFormByProductExcelDownloadInput { ProductId = arranged.ProductId }));
        using var package = new ExcelPackage(new FileInfo(file.FilePath));
        var sheet = package.Workbook.Worksheets[0];
        // Row 2 holds the out form and row 3 the in form. Each row has the product name in column
        // 1 and the type in column 3.
        Assert.Equal((arranged.ProductName, "出库", "入库"), (sheet.Cells[2, 1].Text, sheet.Cells[2, 3].Text, sheet.Cells[3, 3].Text));
        // Column 4 of the in row starts with 14, the sum of 4 + 10, followed by a space.
        Assert.StartsWith("14 ", sheet.Cells[3, 4].Text);
    }

    [Fact]
    public async Task Form_of_a_work_order_request_links_the_device_and_is_found_by_its_request()
    {
        var arranged = await ArrangeAsync();
        var request = await CallAsync<RequestFormsAppService, RequestFormDto>(s => s.CreateAsync(new RequestFormCreateDto
        {
            FormType = RequestFormType.WorkOrder, BusinessType = RequestFormBusinessType.DeviceMaintenance, BusinessKey = "WO-0001",
            Items = [new RequestFormItemCreateDto { ProductId = arranged.ProductId, Num = 1 }]
        }));
        var input = InForm(arranged, 1);
        input.RequestFormId = request.Id;
        // The in form comes back with a device id the input never set, taken through its
        // work-order request. The lookup by request and type then finds this form.
        var form = await CreateAsync(input);
        Assert.Equal(Guid.Parse("3a000000-0000-0000-0000-0000000000e1"), form.DeviceId);

        var found = await CallAsync<StoreFormsAppService, ListResultDto<StoreFormDto>>(s =>
            s.GetByRequestFormAsync(new GetByRequestFormInput { RequestFormId = request.Id, FormTypes = [StoreFormType.ReceiveInStore] }));
        Assert.Equal(form.Id, Assert.Single(found.Items).Id);
    }

    [Fact]
    public async Task Only_the_latest_form_is_cancelled_and_its_stock_is_reversed()
    {
        var arranged = await ArrangeAsync();
        var first = await CreateAsync(InForm(arranged, 10));
        var last = await CreateAsync(InForm(arranged, 5));
        // The earlier form of 10 can't be cancelled while a later form exists.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<StoreFormsAppService>(s => s.CancelAsync(first.Id)));

        await CallAsync<StoreFormsAppService>(s => s.CancelAsync(last.Id));
        // Cancelling the later form of 5 takes the stock from 15 back to 10 and marks the form
        // invalid.
        Assert.Equal(10, Assert.Single(await GetSkusAsync(arranged.ProductId)).Num);
        Assert.True((await GetAsync(last.Id)).IsInvalid);
        // The reversal is the one inventory row for this form with IsAccounOf false, and its type
        // is OutStore.
        var reversal = Assert.Single(await GetRowsAsync<Inventory>(x => x.StoreFormId == last.Id && !x.IsAccounOf));
        Assert.Equal(InventoryOperateType.OutStore, reversal.OperateType);
    }

    [Fact]
    public async Task Stock_and_item_history_of_a_product_in_a_room()
    {
        var arranged = await ArrangeAsync();
        var in1 = await CreateAsync(InForm(arranged, 3));
        await CreateAsync(InForm(arranged, 2, arranged.Shelf2Id));
        var history = await CallAsync<StoreFormsAppService, StoreFormWithItemOutput>(s => s.GetListStoreFormWithItemAsync(
            new GetListStoreFormWithItemInput { ProductId = arranged.ProductId, RoomId = arranged.RoomId, MaxResultCount = 1 }));
        Assert.Equal(2, history.ProductStoreDatas.Count);
        Assert.Equal(2, history.StoreFormWithItemDto.TotalCount);
        Assert.Single(history.StoreFormWithItemDto.Items);

        var items = await CallAsync<StoreFormsAppService, PagedResultDto<StoreFormItemDto>>(s => s.GetItemsAsync(new StoreFormItemRequestDto { FormId = in1.Id }));
        // Querying by in1's id returns its single item, at the first location.
        Assert.Equal(arranged.ShelfId, Assert.Single(items.Items).ShelfId);
    }
}
