/*
 * Exercises the request-form app service end to end against the running host. Each test gets a
 * fresh product and room from ArrangeAsync, creates forms through CreateRequestAsync or the
 * service, and checks the results through the service. Every call runs in its own scope and unit
 * of work, so an assertion only sees what an earlier call committed. SetStateAsync goes around the
 * service and writes a state straight through the repository. The move and update-state tests rely
 * on it to reach states that otherwise need approval.
 */
using Jalrinix.SparePartManagement.RequestForms;
using Jalrinix.SparePartManagement.Settings;
using Jalrinix.SparePartManagement.Shared;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Xunit;

namespace Jalrinix.SparePartManagement.StoreForms;

public class RequestFormsAppServiceTests(SparePartManagementTestFixture fixture) : StoreFormTestBase(fixture)
{
    /// <summary>
    /// Builds a form of the given type with one top item of 2, one child item of 1 for the same
    /// product, and two attachments. The assertions on a new form expect exactly this shape.
    /// </summary>
    private Task<RequestFormDto> CreateRequestAsync(StoreFormArrange arranged, RequestFormType type = RequestFormType.Request) =>
        CallAsync<RequestFormsAppService, RequestFormDto>(s => s.CreateAsync(new RequestFormCreateDto
        {
            FormType = type,
            Items = [new RequestFormItemCreateDto { ProductId = arranged.ProductId, Num = 2, Children = [new RequestFormItemCreateDto { ProductId = arranged.ProductId, Num = 1 }] }],
            Attachments = [Attachment("t1"), Attachment("t2")]
        }));

    /// <summary>
    /// The token also serves as the file name stem, so Attachment("t1") gives t1.pdf. The update
    /// test matches attachments by this token.
    /// </summary>
    private static RequestFormAttachmentDto Attachment(string token) => new() { FileToken = token, FileName = token + ".pdf", FileSize = 1, FileType = "pdf" };

    private Task<RequestFormDto> GetAsync(Guid id) => CallAsync<RequestFormsAppService, RequestFormDto>(s => s.GetAsync(id));

    /// <summary>
    /// Loads the entity and saves it in a transactional unit of work that is committed when the
    /// lambda returns, so the next service call reads the new state.
    /// </summary>
    private Task SetStateAsync(Guid id, RequestFormState state) => WithUnitOfWorkAsync(async sp =>
    {
        var repo = sp.GetRequiredService<IRequestFormRepository>();
        var form = await repo.GetAsync(id);
        form.State = state;
        await repo.UpdateAsync(form);
    });

    [Fact]
    public async Task Request_forms_are_created_updated_listed_and_deleted()
    {
        var arranged = await ArrangeAsync();
        var created = await CreateRequestAsync(arranged);
        // A new form's code begins with today's local date, its title begins with the request
        // type's prefix, and a batch value must be set.
        Assert.StartsWith(DateTime.Now.ToString("yyyyMMdd"), created.Code);
        Assert.StartsWith("申领:", created.Title);
        Assert.False(string.IsNullOrEmpty(created.Batch));
        // Single throws unless exactly one item has no parent. The next check wants exactly one
        // child under that item, matching the nested item in CreateRequestAsync.
        var top = created.Items.Single(x => x.ParentId == null);
        Assert.Single(created.Items, x => x.ParentId == top.Id);

        // The update lists only the top item, by its id, so the child is dropped and the form
        // keeps one item with Num 5. Of the two attachments, only t1 remains.
        var updated = await CallAsync<RequestFormsAppService, RequestFormDto>(s => s.UpdateAsync(created.Id, new RequestFormUpdateDto
        {
            Title = "改",
            Items = [new RequestFormItemUpdateDto { Id = top.Id, ProductId = arranged.ProductId, Num = 5 }],
            Attachments = [Attachment("t1")]
        }));
        Assert.Equal(5, Assert.Single(updated.Items).Num);
        Assert.Equal("t1", Assert.Single(updated.Attachments).FileToken);
        Assert.Equal("改", (await GetAsync(created.Id)).Title);

        var input = new GetRequestFormsInput { FormType = RequestFormType.Request, Title = "改" };
        // Type plus the title "改" narrow the query to this form, and the count and the page must
        // agree on it.
        Assert.Equal(1, await CallAsync<RequestFormsAppService, long>(s => s.GetCountAsync(input)));
        Assert.Equal(created.Id, Assert.Single((await CallAsync<RequestFormsAppService, PagedResultDto<RequestFormDto>>(s => s.GetListAsync(input))).Items).Id);
        // A query for forms awaiting the user's audit is expected to be refused here with a
        // user-facing error.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<RequestFormsAppService, long>(s => s.GetCountAsync(new GetRequestFormsInput { OnlyMyAuditing = true })));

        var all = new GetRequestFormsInput { FormType = RequestFormType.Request };
        // The count before already includes created. Adding second and then deleting both, one
        // singly and one in a batch, leaves before - 1; for example 3, then 4, then 2.
        var before = await CallAsync<RequestFormsAppService, long>(s => s.GetCountAsync(all));
        var second = await CreateRequestAsync(arranged);
        await CallAsync<RequestFormsAppService>(s => s.DeleteAsync(created.Id));
        await CallAsync<RequestFormsAppService>(s => s.DeleteBatchAsync(new DeleteBatchDto { Ids = [second.Id] }));
        Assert.Equal(before - 1, await CallAsync<RequestFormsAppService, long>(s => s.GetCountAsync(all)));
    }

    [Fact]
    public async Task Enabled_workflow_fills_the_requester_organization_unit()
    {
        var arranged = await ArrangeAsync();
        var settings = new SparePartWorkflowSettingsDto();
        settings.Purchase.IsEnabled = true;
        // The purchase workflow is switched on through the settings service before the purchase
        // form is created.
        await CallAsync<SparePartSettingsAppService>(s => s.WorkflowSettingAsync(settings));
        Assert.NotNull((await CreateRequestAsync(arranged, RequestFormType.Purchase)).RequestOrganizationUnitId);
    }

    [Fact]
    public async Task Excel_export_needs_a_valid_download_token()
    {
        var arranged = await ArrangeAsync();
        await CreateRequestAsync(arranged);
        await CallAsync<RequestFormsAppService, RequestFormDto>(s => s.CreateAsync(new RequestFormCreateDto
        {
            FormType = RequestFormType.WorkOrder, BusinessType = RequestFormBusinessType.DeviceMaintenance, BusinessKey = "WO-0001",
            Items = [new RequestFormItemCreateDto { ProductId = arranged.ProductId, Num = 1 }]
        }));
        // The token is issued in a signed-in call and then passed in the export input.
        var token = await CallAsync<RequestFormsAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync());
        var file = await CallAsync<RequestFormsAppService, IRemoteStreamContent>(s => s.GetListAsExcelFileAsync(new RequestFormExcelDownloadDto { DownloadToken = token.Token, BusinessKey = "WO-0001" }));
        Assert.Equal("RequestForms.xlsx", file.FileName);
        // Both forms belong to the same user, but only the work-order form carries BusinessKey
        // WO-0001, so the sheet has a single data row below its header.
        Assert.Single(file.GetStream().Query(useHeaderRow: true));
        // the token alone opens the export: nobody signed in, still the requester's forms
        var userId = App.Configuration["CurrentUser:Id"];
        // The finally block puts the user id back, because every test in this class shares the
        // same App and its configuration.
        App.Configuration["CurrentUser:Id"] = "";
        try
        {
            file = await CallAsync<RequestFormsAppService, IRemoteStreamContent>(s => s.GetListAsExcelFileAsync(new RequestFormExcelDownloadDto { DownloadToken = token.Token, BusinessKey = "WO-0001" }));
            Assert.Single(file.GetStream().Query(useHeaderRow: true));
        }
        finally
        {
            App.Configuration["CurrentUser:Id"] = userId;
        }
        // An unknown token is refused with an authorization error.
        await Assert.ThrowsAsync<AbpAuthorizationException>(() =>
            CallAsync<RequestFormsAppService, IRemoteStreamContent>(s => s.GetListAsExcelFileAsync(new RequestFormExcelDownloadDto { DownloadToken = "wrong" })));
    }

    [Fact]
    public async Task Only_a_draft_is_cancelled()
    {
        var arranged = await ArrangeAsync();
        var created = await CreateRequestAsync(arranged);
        // Cancelling a new form moves it to Canceled and stores the remark. A second cancel of the
        // same form is refused.
        await CallAsync<RequestFormsAppService>(s => s.CancelAsync(new CancelRequestFormDto { RequestFormId = created.Id, Remark = "不要了" }));
        var cancelled = await GetAsync(created.Id);
        Assert.Equal((RequestFormState.Canceled, "不要了"), (cancelled.State, cancelled.CancelRemark));
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<RequestFormsAppService>(s => s.CancelAsync(new CancelRequestFormDto { RequestFormId = created.Id })));
    }

    [Fact]
    public async Task Confirming_an_approved_move_moves_the_stock()
    {
        var arranged = await ArrangeAsync();
        // An in form of 10 creates the stock, and its item returns the sku id that the move draws
        // from.
        var sku = (await CreateAsync(InForm(arranged, 10))).Items[0].ProductSkuId!.Value;
        var move = await CallAsync<RequestFormsAppService, RequestFormDto>(s => s.CreateAsync(new RequestFormCreateDto
        {
            FormType = RequestFormType.Move,
            Items = [new RequestFormItemCreateDto { ProductId = arranged.ProductId, ProductSkuId = sku, ToRoomId = arranged.RoomId, ToShelfId = arranged.Shelf2Id, Num = 4 }]
        }));
        // A move that has not been approved can't be confirmed.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<RequestFormsAppService>(s => s.ConfirmMoveRequestAsync(move.Id)));

        // The state is set to Approved through the repository rather than through an approval.
        await SetStateAsync(move.Id, RequestFormState.Approved);
        await CallAsync<RequestFormsAppService>(s => s.ConfirmMoveRequestAsync(move.Id));
        var skus = await GetSkusAsync(arranged.ProductId);
        // Moving 4 of the 10 from the first location to the second leaves 6 and 4. The move then
        // ends Completed, with two store forms linked to it.
        Assert.Equal((6m, 4m), (skus.Single(x => x.ShelfId == arranged.ShelfId).Num, skus.Single(x => x.ShelfId == arranged.Shelf2Id).Num));
        Assert.Equal(RequestFormState.Completed, (await GetAsync(move.Id)).State);
        var forms = await CallAsync<StoreFormsAppService, ListResultDto<StoreFormDto>>(s => s.GetByRequestFormAsync(new GetByRequestFormInput { RequestFormId = move.Id }));
        Assert.Equal(2, forms.Items.Count);
    }

    [Fact]
    public async Task UpdateState_runs_over_the_approving_forms()
    {
        var arranged = await ArrangeAsync();
        var created = await CreateRequestAsync(arranged);
        // With the form in Approving, UpdateStateAsync is called, and the state is expected to
        // remain Approving.
        await SetStateAsync(created.Id, RequestFormState.Approving);
        await CallAsync<RequestFormsAppService>(s => s.UpdateStateAsync(new UpdateRequestFormStateDto { RequestFormId = created.Id }));
        Assert.Equal(RequestFormState.Approving, (await GetAsync(created.Id)).State);
    }
}
