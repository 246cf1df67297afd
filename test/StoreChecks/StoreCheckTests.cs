/*
 * Integration tests that drive the store-check workflow through its application services. They
 * cover plans being created, published and stopped, the jobs a plan produces, and check forms
 * being drafted, submitted and cancelled. They also check the stock ledger and every Excel export.
 * Each test seeds its own room with SeedRoomAsync, which gives random codes, so name, batch and
 * product filters match only that test's rows. The helpers chain together: the seeded Room feeds
 * CreateFormAsync, and SubmitAsync reloads that form and submits it with one item counted short.
 * Tenant settings that a test switches on are written through ISettingManager.
 */
using Jalrinix.SparePartManagement.Inventories;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Settings;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreCheckForms;
using Jalrinix.SparePartManagement.StoreCheckJobs;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.StoreChecks;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.SettingManagement;
using Volo.Abp.Users;
using Xunit;

namespace Jalrinix.SparePartManagement.StoreChecks;

/// <summary>
/// Every test builds its own room, products and plans, so a test depends on no row made by another
/// test sharing the fixture.
/// </summary>
public class StoreCheckTests(SparePartManagementTestFixture fixture) : SparePartManagementTestBase(fixture)
{
    /// <summary>
    /// Ids produced by seeding. ProductId has stock 5 and OtherProductId has stock 3, both on
    /// ShelfId. One test fills this record with a random room id and empty ids to stand for a room
    /// that does not exist.
    /// </summary>
    private record Room(Guid RoomId, Guid ShelfId, Guid ProductId, Guid OtherProductId);

    /// <summary>
    /// A room of the signed-in user's organization unit (or of <paramref name="organizationUnitId"/>)
    /// with a shelf and two products in stock (5 and 3).
    /// </summary>
    private Task<Room> SeedRoomAsync(Guid? organizationUnitId = null) => WithUnitOfWorkAsync(async sp =>
    {
        // The "N" format has no hyphens, so this takes the first eight hex digits of a fresh Guid
        // as a per-call code. Names, room codes and product codes built from it do not collide
        // between tests.
        var code = Guid.NewGuid().ToString("N")[..8];
        // By default the room belongs to the signed-in user's unit, so that user may count it.
        // Passing a new Guid makes a room outside the user's unit.
        var unit = organizationUnitId ?? UserOrganizationUnit(sp);
        var room = await sp.GetRequiredService<IRepository<StoreRoom, Guid>>()
            .InsertAsync(new StoreRoom(Guid.NewGuid(), "R" + code, "Room " + code, unit));
        var shelf = await sp.GetRequiredService<IRepository<StoreRoomArea, Guid>>()
            .InsertAsync(new StoreRoomArea(Guid.NewGuid(), room.Id, "S" + code, "Shelf", "Room/Shelf " + code));
        var products = sp.GetRequiredService<IRepository<Product, Guid>>();
        var skus = sp.GetRequiredService<IRepository<ProductSku, Guid>>();
        var ids = new List<Guid>();
        // Stock is seeded as the decimals 5 and 3. The amount is appended to the product code so
        // the two products differ; for example, code "ab12cd34" gives "Pab12cd345" and
        // "Pab12cd343".
        foreach (var num in new[] { 5m, 3m })
        {
            var product = await products.InsertAsync(new Product(Guid.NewGuid())
                { Name = "Bolt " + code + num, ProductCode = "P" + code + num, Specification = "M8" });
            var sku = new ProductSku(Guid.NewGuid(), product.Id, room.Id, shelf.Id, null, null);
            // The stock is set before insert. It becomes the BeforeNum of forms created later,
            // which is why the form test expects 5 and 3.
            sku.ChangeNum(num);
            await skus.InsertAsync(sku);
            ids.Add(product.Id);
        }

        // The list keeps the loop's order, so ids[0] is the product stocked 5 and ids[1] is the
        // one stocked 3.
        return new Room(room.Id, shelf.Id, ids[0], ids[1]);
    });

    /// <summary>
    /// Finds the current user's entry under the configuration section MakerData:Users and returns
    /// that entry's first organization unit id. First throws when the user is not listed, and
    /// Guid.Parse throws when the unit id is absent or not a GUID.
    /// </summary>
    private static Guid UserOrganizationUnit(IServiceProvider sp)
    {
        // Guid.ToString writes lowercase hex, so the comparison below ignores case to match ids
        // written in either case.
        var userId = sp.GetRequiredService<ICurrentUser>().GetId().ToString();
        var user = sp.GetRequiredService<IConfiguration>().GetSection("MakerData:Users").GetChildren()
            .First(x => string.Equals(x["Id"], userId, StringComparison.OrdinalIgnoreCase));
        return Guid.Parse(user["OrganizationUnitIds:0"]!);
    }

    /// <summary>
    /// Creates a form over both seeded products with Sort 0 and 1. Pass jobId to tie the form to a
    /// job. Tests reload the form through GetFormAsync before reading its Items.
    /// </summary>
    private Task<StoreCheckFormDto> CreateFormAsync(Room room, Guid? jobId = null) =>
        CallAsync<StoreCheckFormsAppService, StoreCheckFormDto>(s => s.CreateAsync(new StoreCheckFormCreateDto
        {
            RoomId = room.RoomId, JobId = jobId, Title = "count",
            Products = [new() { ProductId = room.ProductId, Sort = 0 }, new() { ProductId = room.OtherProductId, Sort = 1 }]
        }));

    private Task<StoreCheckFormDto> GetFormAsync(Guid id) =>
        CallAsync<StoreCheckFormsAppService, StoreCheckFormDto>(s => s.GetAsync(id));

    /// <summary>
    /// Counts every item (the first one short by one) and submits the form.
    /// </summary>
    private async Task SubmitAsync(StoreCheckFormDto form, Guid roomId)
    {
        // Reloads the form so Items carries the stored BeforeNum values, because the caller may
        // hold the DTO that creation returned.
        form = await GetFormAsync(form.Id);
        // IsDraft is left false, so this update submits the form. The first item in returned order
        // gets BeforeNum minus one and every other item keeps BeforeNum. With stocks 5 and 3, for
        // example, counts are 4 and 3 when the 5 item comes first. Exactly one item is therefore
        // off, which the recount test relies on (AbnormalCount 1).
        await CallAsync<StoreCheckFormsAppService, StoreCheckFormDto>(s => s.UpdateAsync(form.Id, new StoreCheckFormUpdateDto
        {
            RoomId = roomId,
            Items = form.Items.Select((x, i) => new StoreCheckFormItemUpdateDto
                { Id = x.Id, ProductId = x.ProductId, NewNum = i == 0 ? x.BeforeNum - 1 : x.BeforeNum }).ToList()
        }));
    }

    /// <summary>
    /// Builds a Period plan repeating every 7 days from now over the given rooms. With startNow
    /// true the plan is stored as Started; with false it stays ToBePublish. The six-character
    /// random suffix keeps name filters unique.
    /// </summary>
    private Task<StoreCheckPlanDto> CreatePlanAsync(bool startNow, params Guid[] rooms) =>
        CallAsync<StoreCheckPlansAppService, StoreCheckPlanDto>(s => s.CreateAsync(new StoreCheckPlanCreateDto
        {
            Name = "plan " + Guid.NewGuid().ToString("N")[..6], DateBegin = DateTime.Now, PlanType = StoreCheckPlanType.Period,
            PeriodDay = 7, Items = rooms.ToList(), StartNow = startNow
        }));

    /// <summary>
    /// CopyToAsync leaves the memory stream at its end, so Position is reset to 0 before the
    /// package reads it. Only the first worksheet is returned, and cells are addressed 1-based as
    /// [row, column].
    /// </summary>
    private static async Task<ExcelWorksheet> ReadSheetAsync(IRemoteStreamContent content)
    {
        var stream = new MemoryStream();
        await content.GetStream().CopyToAsync(stream);
        stream.Position = 0;
        return new ExcelPackage(stream).Workbook.Worksheets.First();
    }

    [Fact]
    public async Task Plans_are_managed_with_concurrency_stamp_and_status_checks()
    {
        var room = await SeedRoomAsync();
        var plan = await CreatePlanAsync(false, room.RoomId);
        Assert.Equal(StoreCheckPlanStatus.ToBePublish, plan.Status);

        // The update renames the plan and switches it to Once. Its stamp matches nothing, so the
        // first attempt must fail.
        var update = new StoreCheckPlanUpdateDto
        {
            Name = plan.Name + " v2", DateBegin = plan.DateBegin, PlanType = StoreCheckPlanType.Once, Items = plan.Items,
            ConcurrencyStamp = "stale"
        };
        await Assert.ThrowsAsync<UserFriendlyException>(() =>
            CallAsync<StoreCheckPlansAppService>(s => s.UpdateAsync(plan.Id, update)));
        // The stamp returned at creation is the stored one, so this update is accepted.
        update.ConcurrencyStamp = plan.ConcurrencyStamp;
        var updated = await CallAsync<StoreCheckPlansAppService, StoreCheckPlanDto>(s => s.UpdateAsync(plan.Id, update));
        Assert.Equal(plan.Name + " v2", updated.Name);
        // The saved plan has a new stamp, so the one just used is stale now.
        await Assert.ThrowsAsync<UserFriendlyException>(() =>
            CallAsync<StoreCheckPlansAppService>(s => s.UpdateAsync(plan.Id, update)));

        // The new name together with type Once matches only this plan, which is why Single can be
        // asserted.
        var list = await CallAsync<StoreCheckPlansAppService, PagedResultDto<StoreCheckPlanDto>>(s =>
            s.GetListAsync(new GetStoreCheckPlansInput { FilterText = plan.Name + " v2", PlanType = StoreCheckPlanType.Once }));
        Assert.Equal(plan.Id, Assert.Single(list.Items).Id);

        var started = await CreatePlanAsync(true, room.RoomId);
        Assert.Equal(StoreCheckPlanStatus.Started, (await CallAsync<StoreCheckPlansAppService, StoreCheckPlanDto>(s => s.GetAsync(started.Id))).Status);
        // The started plan's current stamp is fetched so only the plan's Started status can cause
        // the expected refusal.
        update.ConcurrencyStamp = (await CallAsync<StoreCheckPlansAppService, StoreCheckPlanDto>(s => s.GetAsync(started.Id))).ConcurrencyStamp;
        await Assert.ThrowsAsync<UserFriendlyException>(() =>
            CallAsync<StoreCheckPlansAppService>(s => s.UpdateAsync(started.Id, update)));

        // One plan is removed by id and the other by batch. ThrowsAnyAsync is used because the
        // test leaves open which exception Get raises for a deleted plan.
        await CallAsync<StoreCheckPlansAppService>(s => s.DeleteAsync(plan.Id));
        await CallAsync<StoreCheckPlansAppService>(s => s.DeleteBatchAsync(new DeleteBatchDto { Ids = [started.Id] }));
        await Assert.ThrowsAnyAsync<Exception>(() => CallAsync<StoreCheckPlansAppService>(s => s.GetAsync(plan.Id)));
    }

    [Fact]
    public async Task Publish_makes_the_jobs_and_stop_cancels_them()
    {
        var room = await SeedRoomAsync();
        var plan = await CreatePlanAsync(false, room.RoomId);
        // A plan that has not been published cannot be stopped.
        await Assert.ThrowsAsync<UserFriendlyException>(() =>
            CallAsync<StoreCheckPlansAppService>(s => s.StopAsync(new StoreCheckPlanStopInput { Id = plan.Id })));

        // Publishing a one-room plan must yield exactly one job for that room, in ToBeStarted. The
        // job spans PeriodDay: DateEnd = DateBegin + 7 days.
        await CallAsync<StoreCheckPlansAppService>(s => s.PublishAsync(plan.Id));
        var jobs = await CallAsync<StoreCheckJobsAppService, PagedResultDto<StoreCheckJobDto>>(s =>
            s.GetListAsync(new GetStoreCheckJobsInput { PlanId = plan.Id }));
        var job = Assert.Single(jobs.Items);
        Assert.Equal(room.RoomId, job.RoomId);
        Assert.Equal(StoreCheckJobStatus.ToBeStarted, job.Status);
        Assert.Equal(job.DateBegin.AddDays(7), job.DateEnd);
        Assert.Equal(job.Title, (await CallAsync<StoreCheckJobsAppService, StoreCheckJobDto>(s => s.GetAsync(job.Id))).Title);

        // CancellAllJob makes stopping also move the plan's job to Canceled, as the next two
        // asserts check.
        await CallAsync<StoreCheckPlansAppService>(s => s.StopAsync(new StoreCheckPlanStopInput { Id = plan.Id, CancellAllJob = true }));
        Assert.Equal(StoreCheckPlanStatus.Stopped, (await CallAsync<StoreCheckPlansAppService, StoreCheckPlanDto>(s => s.GetAsync(plan.Id))).Status);
        Assert.Equal(StoreCheckJobStatus.Canceled, (await CallAsync<StoreCheckJobsAppService, StoreCheckJobDto>(s => s.GetAsync(job.Id))).Status);
    }

    [Fact]
    public async Task A_job_in_auditing_is_cancelled_with_its_forms()
    {
        var room = await SeedRoomAsync();
        var plan = await CreatePlanAsync(true, room.RoomId);
        var job = (await CallAsync<StoreCheckJobsAppService, PagedResultDto<StoreCheckJobDto>>(s =>
            s.GetListAsync(new GetStoreCheckJobsInput { PlanId = plan.Id }))).Items.Single();
        // Before any form has been submitted for the job, cancelling it is refused.
        await Assert.ThrowsAsync<UserFriendlyException>(() =>
            CallAsync<StoreCheckJobsAppService>(s => s.CancelAsync(new CancellJobInput { JobId = job.Id })));

        // A form created for a job takes the job's plan id. A second form for the same job is
        // refused with a BusinessException.
        var form = await CreateFormAsync(room, job.Id);
        Assert.Equal(plan.Id, form.PlanId);
        await Assert.ThrowsAsync<BusinessException>(() => CreateFormAsync(room, job.Id));
        // Submitting the form moves the job to AuditingFirstLevel. In that state cancelling is
        // accepted, keeps the remark and cancels the form too.
        await SubmitAsync(form, room.RoomId);
        Assert.Equal(StoreCheckJobStatus.AuditingFirstLevel, (await CallAsync<StoreCheckJobsAppService, StoreCheckJobDto>(s => s.GetAsync(job.Id))).Status);

        await CallAsync<StoreCheckJobsAppService>(s => s.CancelAsync(new CancellJobInput { JobId = job.Id, Remark = "stop" }));
        var cancelled = await CallAsync<StoreCheckJobsAppService, StoreCheckJobDto>(s => s.GetAsync(job.Id));
        Assert.Equal((StoreCheckJobStatus.Canceled, "stop"), (cancelled.Status, cancelled.Remark));
        Assert.Equal(StoreCheckFormStatus.Canceled, (await GetFormAsync(form.Id)).Status);
    }

    [Fact]
    public async Task Excel_exports_need_a_valid_token()
    {
        var room = await SeedRoomAsync();
        var plan = await CreatePlanAsync(true, room.RoomId);
        // Posts a ledger line whose last argument is a code made from the plan id. The ledger
        // export is then expected to show that code in cell A2.
        await CallAsync<IInventoryManager>(m => m.CreateAsync(room.ProductId, null, room.RoomId, room.ShelfId, 5, 2, null, "EX" + plan.Id.ToString("N")[..8]));

        // A token that GetDownloadTokenAsync did not issue is refused with
        // AbpAuthorizationException.
        await Assert.ThrowsAsync<AbpAuthorizationException>(() => CallAsync<StoreCheckPlansAppService>(s =>
            s.GetListAsExcelFileAsync(new StoreCheckPlanExcelDownloadDto { DownloadToken = "bad" })));

        // Each export uses a token from its own service. Row 1 holds headers, so row 2 column 1 is
        // the first data cell.
        var token = (await CallAsync<StoreCheckPlansAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync())).Token;
        var plans = await ReadSheetAsync(await CallAsync<StoreCheckPlansAppService, IRemoteStreamContent>(s =>
            s.GetListAsExcelFileAsync(new StoreCheckPlanExcelDownloadDto { DownloadToken = token, FilterText = plan.Name })));
        Assert.Equal(plan.Name, plans.Cells[2, 1].Text);

        token = (await CallAsync<StoreCheckJobsAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync())).Token;
        var jobs = await ReadSheetAsync(await CallAsync<StoreCheckJobsAppService, IRemoteStreamContent>(s =>
            s.GetListAsExcelFileAsync(new StoreCheckJobExcelDownloadDto { DownloadToken = token, PlanId = plan.Id })));
        // StartsWith is used because the job's title begins with the plan name but is not asserted
        // to equal it.
        Assert.StartsWith(plan.Name, jobs.Cells[2, 1].Text);

        token = (await CallAsync<InventoriesAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync())).Token;
        var ledger = await ReadSheetAsync(await CallAsync<InventoriesAppService, IRemoteStreamContent>(s =>
            s.GetListAsExcelFileAsync(new InventoryExcelDownloadDto { DownloadToken = token, ProductId = room.ProductId })));
        Assert.Equal("EX" + plan.Id.ToString("N")[..8], ledger.Cells[2, 1].Text);
    }

    [Fact]
    public async Task A_form_is_created_for_given_products_or_for_the_whole_room()
    {
        var room = await SeedRoomAsync();
        var form = await CreateFormAsync(room);
        Assert.Equal(StoreCheckFormStatus.Draft, form.Status);
        form = await GetFormAsync(form.Id);
        // BeforeNum is copied from SKU stock at creation. Ordered by Sort, that gives 5 then 3.
        Assert.Equal(new[] { 5m, 3m }, form.Items.OrderBy(x => x.Sort).Select(x => x.BeforeNum));
        // The room is in the user's unit, so the form reports the current user as able to count
        // it.
        Assert.True(form.CheckabledCurrentUser);

        // With auto split on and a base count of 1, a form with no product list covers the whole
        // room and is split one product per form. Two products divided by 1 per form gives 2
        // forms, found through the shared batch.
        await CallAsync<ISettingManager>(m => m.SetForCurrentTenantAsync(SparePartManagementSettings.CheckForms.AutoSplitCheckForms, "True"));
        await CallAsync<ISettingManager>(m => m.SetForCurrentTenantAsync(SparePartManagementSettings.CheckForms.AutoSplitCheckFormsBaseCount, "1"));
        try
        {
            var first = await CallAsync<StoreCheckFormsAppService, StoreCheckFormDto>(s =>
                s.CreateAsync(new StoreCheckFormCreateDto { RoomId = room.RoomId }));
            var forms = await CallAsync<StoreCheckFormsAppService, PagedResultDto<StoreCheckFormDto>>(s =>
                s.GetListAsync(new GetStoreCheckFormsInput { RoomId = room.RoomId, FilterText = first.Batch, IncludeDetails = true }));
            Assert.Equal(2, forms.TotalCount);
            Assert.All(forms.Items, x => Assert.Single(x.Items));
        }
        finally
        {
            // Reset in finally so later whole-room forms in this tenant are not split, even when
            // an assertion above fails.
            await CallAsync<ISettingManager>(m => m.SetForCurrentTenantAsync(SparePartManagementSettings.CheckForms.AutoSplitCheckForms, "False"));
        }
    }

    [Fact]
    public async Task Create_refuses_an_unknown_room_and_a_user_outside_the_rooms_unit()
    {
        // A random room id is an unknown room and fails with BusinessException. The empty ids only
        // fill the record.
        await Assert.ThrowsAsync<BusinessException>(() => CreateFormAsync(new Room(Guid.NewGuid(), Guid.Empty, Guid.Empty, Guid.Empty)));
        // This room sits in a fresh unit the user is not in, so creating a form there fails with
        // UserFriendlyException.
        var foreign = await SeedRoomAsync(Guid.NewGuid());
        await Assert.ThrowsAsync<UserFriendlyException>(() => CreateFormAsync(foreign));

        var own = await CreateFormAsync(await SeedRoomAsync());
        Assert.True(await CallAsync<StoreCheckFormsAppService, bool>(s => s.IsCheckableAsync(own.Id)));
        // The domain manager creates a form for the foreign room without going through the app
        // service's refusal. This gives a form the user can be shown unable to count.
        var form = await WithUnitOfWorkAsync(sp =>
        {
            var manager = sp.GetRequiredService<IStoreCheckFormManager>();
            return manager.CreateAsync(manager.Create(foreign.RoomId, Guid.NewGuid(), "x", null, null, true, null, null, DateTime.Now, null));
        });
        Assert.False(await CallAsync<StoreCheckFormsAppService, bool>(s => s.IsCheckableAsync(form.Id)));
    }

    [Fact]
    public async Task Counting_saves_drafts_and_submits_only_a_complete_count()
    {
        var room = await SeedRoomAsync();
        var form = await GetFormAsync((await CreateFormAsync(room)).Id);
        var first = form.Items.OrderBy(x => x.Sort).First();
        // In the draft, the first item is counted 4 against stock 5 and gets a child row for the
        // same product on the shelf with count 2. The other product is left out.
        var draft = new StoreCheckFormUpdateDto
        {
            IsDraft = true, RoomId = room.RoomId,
            Items =
            [
                new() { Id = first.Id, ProductId = first.ProductId, NewNum = 4,
                    Children = [new() { Id = Guid.NewGuid(), ProductId = first.ProductId, ShelfId = room.ShelfId, NewNum = 2 }] }
            ]
        };
        var saved = await CallAsync<StoreCheckFormsAppService, StoreCheckFormDto>(s => s.UpdateAsync(form.Id, draft));
        Assert.Equal(StoreCheckFormStatus.Draft, saved.Status);
        form = await GetFormAsync(form.Id);
        // The child is stored as an extra item: two items plus one child makes 3. The child has
        // BeforeNum 0 and takes the form's room.
        Assert.Equal(3, form.Items.Count);
        var child = form.Items.Single(x => x.ParentId == first.Id);
        Assert.Equal((0m, 2m, room.RoomId), (child.BeforeNum, child.NewNum!.Value, child.RoomId));
        Assert.Equal(2, form.AbnormalCount);

        // The Checked filter returns only the counted product, and Pending returns the other one
        // with CheckNum 0.
        var products = await CallAsync<StoreCheckFormsAppService, PagedResultDto<StoreCheckFormProductDto>>(s =>
            s.GetProductsAsync(new StoreCheckFormProductRequestDto { FormId = form.Id, Status = ProductStatusInCheckEnumToQuery.Checked, MaxResultCount = 10 }));
        Assert.Equal(room.ProductId, Assert.Single(products.Items).ProductId);
        var pending = await CallAsync<StoreCheckFormsAppService, PagedResultDto<StoreCheckFormProductDto>>(s =>
            s.GetProductsAsync(new StoreCheckFormProductRequestDto { FormId = form.Id, Status = ProductStatusInCheckEnumToQuery.Pending, MaxResultCount = 10 }));
        Assert.Equal((room.OtherProductId, 0), (Assert.Single(pending.Items).ProductId, pending.Items[0].CheckNum));

        // Submitting with the children dropped and the other product neither counted nor removed
        // is refused, because only a complete count is accepted.
        draft.IsDraft = false;
        draft.Items[0].Children = null;
        await Assert.ThrowsAsync<UserFriendlyException>(() =>
            CallAsync<StoreCheckFormsAppService>(s => s.UpdateAsync(form.Id, draft)));

        // Listing the uncounted product in DeletedProducts takes it out of the count, so the
        // submit succeeds. The form moves to Check, keeps AbnormalCount 2 and gets CheckEnd set.
        draft.DeletedProducts = [room.OtherProductId];
        var submitted = await CallAsync<StoreCheckFormsAppService, StoreCheckFormDto>(s => s.UpdateAsync(form.Id, draft));
        Assert.Equal((StoreCheckFormStatus.Check, 2), (submitted.Status, submitted.AbnormalCount));
        Assert.NotNull(submitted.CheckEnd);
        products = await CallAsync<StoreCheckFormsAppService, PagedResultDto<StoreCheckFormProductDto>>(s =>
            s.GetProductsAsync(new StoreCheckFormProductRequestDto { FormId = form.Id, Status = ProductStatusInCheckEnumToQuery.Checked, MaxResultCount = 10 }));
        Assert.Single(products.Items);

        // A submitted form can be neither updated again nor deleted.
        await Assert.ThrowsAsync<UserFriendlyException>(() =>
            CallAsync<StoreCheckFormsAppService>(s => s.UpdateAsync(form.Id, draft)));
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<StoreCheckFormsAppService>(s => s.DeleteAsync(form.Id)));
    }

    [Fact]
    public async Task Drafts_are_cancelled_and_their_products_edited()
    {
        var room = await SeedRoomAsync();
        var form = await CreateFormAsync(room);
        // Removing a product deletes its item from the draft, and adding it back with Sort 3 makes
        // both products pending again.
        await CallAsync<StoreCheckFormsAppService>(s => s.DeleteProductAsync(new StoreCheckFormProductDeleteDto { FormId = form.Id, ProductId = room.OtherProductId }));
        Assert.Single((await GetFormAsync(form.Id)).Items);
        await CallAsync<StoreCheckFormsAppService>(s => s.AddProductAsync(form.Id, new StoreCheckFormProductCreateDto { ProductId = room.OtherProductId, Sort = 3 }));
        var pending = await CallAsync<StoreCheckFormsAppService, PagedResultDto<StoreCheckFormProductDto>>(s =>
            s.GetProductsAsync(new StoreCheckFormProductRequestDto { FormId = form.Id, Status = ProductStatusInCheckEnumToQuery.Pending, MaxResultCount = 10 }));
        Assert.Equal(2, pending.TotalCount);

        var other = await CreateFormAsync(room);
        // Batch delete of drafts cancels them instead of removing them, since both can still be
        // read with Canceled status. After that, delete and add product are refused.
        await CallAsync<StoreCheckFormsAppService>(s => s.DeleteBatchAsync(new DeleteBatchDto { Ids = [form.Id, other.Id] }));
        Assert.Equal(StoreCheckFormStatus.Canceled, (await GetFormAsync(form.Id)).Status);
        Assert.Equal(StoreCheckFormStatus.Canceled, (await GetFormAsync(other.Id)).Status);
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<StoreCheckFormsAppService>(s => s.DeleteAsync(form.Id)));
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<StoreCheckFormsAppService>(s =>
            s.AddProductAsync(form.Id, new StoreCheckFormProductCreateDto { ProductId = room.ProductId })));
    }

    [Fact]
    public async Task Forms_are_browsed_by_list_count_batch_and_items()
    {
        var room = await SeedRoomAsync();
        var form = await CreateFormAsync(room);
        var input = new GetStoreCheckFormsInput { RoomId = room.RoomId, Status = StoreCheckFormStatus.Draft };
        var list = await CallAsync<StoreCheckFormsAppService, PagedResultDto<StoreCheckFormDto>>(s => s.GetListAsync(input));
        Assert.Equal(form.Id, Assert.Single(list.Items).Id);
        Assert.Equal(1, await CallAsync<StoreCheckFormsAppService, long>(s => s.GetCountAsync(input)));
        // With OnlyMyAuditing set, the same draft filter no longer returns this form.
        input.OnlyMyAuditing = true;
        Assert.Empty((await CallAsync<StoreCheckFormsAppService, PagedResultDto<StoreCheckFormDto>>(s => s.GetListAsync(input))).Items);
        Assert.Equal(form.Id, (await CallAsync<StoreCheckFormsAppService, StoreCheckFormDto>(s => s.GetByBatchAsync(form.Batch))).Id);

        // MaxResultCount 1 returns one item per page while TotalCount still counts both unchecked
        // items. The include flags fill Product and the shelf in RoomArea, and CheckResult holds
        // the text for an uncounted item.
        var items = await CallAsync<StoreCheckFormsAppService, PagedResultDto<StoreCheckFormItemDto>>(s =>
            s.GetItemsAsync(new GetStoreCheckFormItemsRequestDto { FormId = form.Id, Checked = false, IncludeProduct = true, IncludeSkus = true, MaxResultCount = 1 }));
        Assert.Equal(2, items.TotalCount);
        var item = Assert.Single(items.Items);
        Assert.Equal(("Shelf", "未盘点"), (item.RoomArea!.Name, item.CheckResult));
        Assert.StartsWith("Bolt", item.Product!.Name);
    }

    [Fact]
    public async Task Form_excel_has_the_header_rows_and_a_row_per_item()
    {
        var room = await SeedRoomAsync();
        var form = await CreateFormAsync(room);
        var token = (await CallAsync<StoreCheckFormsAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync())).Token;
        var details = await ReadSheetAsync(await CallAsync<StoreCheckFormsAppService, IRemoteStreamContent>(s =>
            s.GetDetailsAsExcelFileAsync(form.Id, new GetDetailsAsExcelFileInput { DownloadToken = token })));
        // The details sheet has the batch in B1 and a header row at row 7. Items fill rows 8 and
        // 9, and row 10 is empty. Column 7 holds stocks 5 and 3; they are compared after sorting
        // because the test does not fix the item row order.
        Assert.Equal((form.Batch, "备件名称", ""), (details.Cells[1, 2].Text, details.Cells[7, 1].Text, details.Cells[10, 1].Text));
        Assert.Equal(new[] { "3", "5" }, new[] { details.Cells[8, 7].Text, details.Cells[9, 7].Text }.Order());

        // A fresh token is fetched for the list export, as for every export here.
        token = (await CallAsync<StoreCheckFormsAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync())).Token;
        var content = await CallAsync<StoreCheckFormsAppService, IRemoteStreamContent>(s =>
            s.GetListAsExcelFileAsync(new StoreCheckFormExcelDownloadDto { DownloadToken = token, RoomId = room.RoomId }));
        var overview = await ReadSheetAsync(content);
        // Row 2 of the list export has the batch in column 1 and the draft status text in column
        // 5.
        Assert.Equal((form.Batch, "草稿"), (overview.Cells[2, 1].Text, overview.Cells[2, 5].Text));
    }

    [Fact]
    public async Task Abnormal_counts_of_finished_forms_are_recounted()
    {
        var room = await SeedRoomAsync();
        var form = await CreateFormAsync(room);
        await SubmitAsync(form, room.RoomId);
        // Marks the submitted form Finished with AbnormalCount 0 directly in the repository, so
        // the app service must recount from the items. One item is short, so the recount gives 1.
        await WithUnitOfWorkAsync(async sp =>
        {
            var repo = sp.GetRequiredService<IStoreCheckFormRepository>();
            var entity = await repo.GetAsync(form.Id);
            entity.SetStatus(StoreCheckFormStatus.Finished);
            entity.SetAbnormalCount(0);
            await repo.UpdateAsync(entity);
        });
        await CallAsync<StoreCheckFormsAppService>(s => s.UpdateAbnormalCountAsync());
        Assert.Equal(1, (await GetFormAsync(form.Id)).AbnormalCount);
    }

    [Fact]
    public async Task The_ledger_lists_the_stock_postings_by_filter()
    {
        var room = await SeedRoomAsync();
        var sku = await WithUnitOfWorkAsync(async sp =>
        {
            var settings = sp.GetRequiredService<ISettingManager>();
            // Both direct settings are switched on before the store forms are created. The ledger
            // is then expected to hold their postings right after creation.
            await settings.SetForCurrentTenantAsync(SparePartManagementSettings.InStoreDirectIsEnabled, "True");
            await settings.SetForCurrentTenantAsync(SparePartManagementSettings.OutStoreDirectIsEnabled, "True");
            // The out form needs the SKU of the product stocked 5.
            return await sp.GetRequiredService<IRepository<ProductSku, Guid>>().GetAsync(x => x.ProductId == room.ProductId);
        });
        var outForm = await CallAsync<StoreFormsAppService, StoreFormDto>(s => s.CreateAsync(new StoreFormCreateDto
            { FormType = StoreFormType.SendOutStore, Items = [new() { ProductId = room.ProductId, ProductSkuId = sku.Id, Num = 2 }] }));
        var inForm = await CallAsync<StoreFormsAppService, StoreFormDto>(s => s.CreateAsync(new StoreFormCreateDto
            { FormType = StoreFormType.ReceiveInStore, Items = [new() { ProductId = room.ProductId, RoomId = room.RoomId, ShelfId = room.ShelfId, Num = 4 }] }));

        var outs = await CallAsync<InventoriesAppService, PagedResultDto<InventoryDto>>(s =>
            s.GetListAsync(new GetInventoriesInput { ProductId = room.ProductId, OperateType = InventoryOperateType.OutStore }));
        var line = Assert.Single(outs.Items);
        // Taking 2 out of stock 5 leaves 3, so the ledger line reads Num 2, BeforeNum 5, AfterNum
        // 3 and points at the out form.
        Assert.Equal((2m, 5m, 3m, outForm.Id), (line.Num, line.BeforeNum, line.AfterNum, line.StoreFormId!.Value));
        // NumMin 1 keeps both postings, so TotalCount is 2. Sorting Num descending puts the in
        // posting of 4 first, and MaxResultCount 1 returns only it.
        var all = await CallAsync<InventoriesAppService, PagedResultDto<InventoryDto>>(s =>
            s.GetListAsync(new GetInventoriesInput { ProductId = room.ProductId, NumMin = 1, Sorting = "Num desc", MaxResultCount = 1 }));
        Assert.Equal((2, inForm.Id), (all.TotalCount, all.Items[0].StoreFormId!.Value));
        // The in posting follows the out one, so 3 + 4 = 7 is the stock after it.
        Assert.Equal(7m, (await CallAsync<InventoriesAppService, InventoryDto>(s => s.GetAsync(all.Items[0].Id))).AfterNum);
    }
}
