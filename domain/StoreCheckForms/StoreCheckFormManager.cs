/*
 * Domain service that builds, fills and saves check forms. Create only builds a form in memory and
 * gives it a batch. CreateAsync turns the form's products into items, one per SKU with stock in
 * the form's room, and then inserts the form. CreateCheckFormsByRoomAsync collects every product
 * with stock in a room, splits them into groups by the tenant's settings and sends one form per
 * group through CreateAsync. UpdateAsync saves a form and may move the form's job to auditing. The
 * usual order is Create, then CreateAsync or CreateCheckFormsByRoomAsync with that form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Settings;
using Jalrinix.SparePartManagement.StoreCheckJobs;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.SettingManagement;

namespace Jalrinix.SparePartManagement.StoreCheckForms;

public class StoreCheckFormManager(
    IStoreCheckFormRepository storeCheckFormRepository,
    IRepository<ProductSku, Guid> productSkuRepository,
    IStoreCheckJobRepository storeCheckJobRepository,
    ISettingManager settingManager) : DomainService, IStoreCheckFormManager
{
    public virtual StoreCheckForm Create(Guid roomId, Guid userId, string? userName, Guid? planId, Guid? jobId,
        bool isDraft, string? remark, string? title, DateTime checkBegin, DateTime? checkEnd)
    {
        // The batch is "PD", then the clock as 14 digits, then a number from 1000 to 9999 (the
        // upper bound of Next is exclusive). So two forms made in the same second share a batch
        // only if they also draw the same number.
        var batch = $"PD{Clock.Now:yyyyMMddHHmmss}{Random.Shared.Next(1000, 10000)}";
        return new StoreCheckForm(GuidGenerator.Create(), batch, roomId, userId, userName, planId, jobId,
            isDraft ? StoreCheckFormStatus.Draft : StoreCheckFormStatus.Check, remark, title, checkBegin, checkEnd,
            CurrentTenant.Id);
    }

    public virtual async Task<StoreCheckForm> CreateAsync(StoreCheckForm form)
    {
        // A form with no room or no products gets no items, but it is still inserted.
        if (form.RoomId.HasValue && form.Products.Count > 0)
        {
            var productIds = form.Products.Select(x => x.ProductId).ToList();
            var roomId = form.RoomId.Value;
            // Only SKUs with a positive stock are used, so a product with no stock stays on the
            // form as a pending product with no items.
            var skus = await productSkuRepository
                .GetListAsync(x => x.RoomId == roomId && productIds.Contains(x.ProductId) && x.Num > 0)
                .ConfigureAwait(false);
            var sort = 0;
            // Items follow the order of the form's products, then shelf, then production date.
            // Sort numbers run 0, 1, 2 and so on across all products of the form.
            foreach (var sku in skus.OrderBy(x => productIds.IndexOf(x.ProductId)).ThenBy(x => x.ShelfId)
                         .ThenBy(x => x.ProductionDate))
            {
                form.Items.Add(new StoreCheckFormItem(GuidGenerator.Create(), form.Id, sku.ProductId, sku.Id,
                    roomId, sku.ShelfId, sku.ProductionDate, sku.Num, sort++));
            }
        }

        // New items have no NewNum and add nothing here. Only items that were on the form before
        // this call can raise the count.
        form.SetAbnormalCount(form.GetAbnormalCountFromItems());
        return await storeCheckFormRepository.InsertAsync(form).ConfigureAwait(false);
    }

    public virtual async Task<IEnumerable<StoreCheckForm>> CreateCheckFormsByRoomAsync(Guid roomId,
        StoreCheckForm template)
    {
        // Each product with stock in the room appears once, however many SKUs it has there.
        var productIds = (await productSkuRepository.GetListAsync(x => x.RoomId == roomId && x.Num > 0)
                .ConfigureAwait(false))
            .Select(x => x.ProductId).Distinct().ToList();
        // If the setting is missing or is not a bool, the forms are not split.
        var split = bool.TryParse(await settingManager
            .GetOrNullForCurrentTenantAsync(SparePartManagementSettings.CheckForms.AutoSplitCheckForms)
            .ConfigureAwait(false), out var autoSplit) && autoSplit;
        // If the setting is missing, is not an integer, or is 0 or less, the base count is 100.
        var baseCount = int.TryParse(await settingManager
            .GetOrNullForCurrentTenantAsync(SparePartManagementSettings.CheckForms.AutoSplitCheckFormsBaseCount)
            .ConfigureAwait(false), out var count) && count > 0
            ? count
            : 100;
        // For example, 250 products with a base count of 100 give chunks of 100, 100 and 50, so
        // three forms. If the room has no stock, splitting gives no chunks, so no form is inserted
        // at all. Without splitting there is one empty chunk, and the template is inserted with no
        // products.
        var chunks = split ? productIds.Chunk(baseCount).ToList() : [productIds.ToArray()];

        var forms = new List<StoreCheckForm>();
        for (var i = 0; i < chunks.Count; i++)
        {
            // The first form is the template itself and keeps its batch. The others copy the
            // template's fields and get batches such as "<batch>-2" and "<batch>-3".
            var form = i == 0
                ? template
                : new StoreCheckForm(GuidGenerator.Create(), $"{template.Batch}-{i + 1}", template.RoomId,
                    template.UserId, template.UserName, template.PlanId, template.JobId, template.Status,
                    template.Remark, template.Title, template.CheckBegin, template.CheckEnd, template.TenantId);
            var sort = 0;
            // Sort starts again at 0 on each form. A product that is already on the template only
            // gets its sort changed, and if it was cancelled it is put back.
            foreach (var productId in chunks[i]) form.AddProduct(productId, sort++);
            forms.Add(await CreateAsync(form).ConfigureAwait(false));
        }

        return forms;
    }

    public virtual async Task<StoreCheckForm> UpdateAsync(StoreCheckForm form)
    {
        // Only a form in status Check with a job can change the job. A job that is found and is
        // InProgress moves to AuditingFirstLevel; a missing job, or a job in any other status, is
        // left unchanged. The job is saved before the form.
        if (form.Status == StoreCheckFormStatus.Check && form.JobId.HasValue)
        {
            var job = await storeCheckJobRepository.FindAsync(form.JobId.Value).ConfigureAwait(false);
            if (job is { Status: StoreCheckJobStatus.InProgress })
            {
                job.Status = StoreCheckJobStatus.AuditingFirstLevel;
                await storeCheckJobRepository.UpdateAsync(job).ConfigureAwait(false);
            }
        }

        return await storeCheckFormRepository.UpdateAsync(form).ConfigureAwait(false);
    }
}
