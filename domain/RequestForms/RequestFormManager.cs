/*
 * Builds batch numbers for request forms and carries out approved move forms. A move is turned
 * into a transfer-out store form on the source SKUs and a transfer-in store form to the targets;
 * both are saved and passed to the store-form manager, then the request form is marked completed.
 * The store forms take their tenant, operator and request form link from NewForm.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.StoreForms;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Users;

namespace Jalrinix.SparePartManagement.RequestForms;

public class RequestFormManager(IRequestFormRepository requestFormRepository, IStoreFormRepository storeFormRepository,
    IStoreFormManager storeFormManager, IRepository<ProductSku, Guid> productSkuRepository, ICurrentUser currentUser, IDataFilter dataFilter)
    : DomainService, IRequestFormManager
{
    /// <summary>
    /// 批次号：类型前缀 + yyyyMMdd + 当天该类型序号（含已删除单据）
    /// </summary>
    public virtual async Task<string> GetNextBatchAsync(RequestFormType formType)
    {
        // Any type without its own prefix, which is only WorkOrder, falls to "GD".
        var prefix = formType switch
        {
            RequestFormType.Request => "SL",
            RequestFormType.Move => "YK",
            RequestFormType.Purchase => "CG",
            RequestFormType.Plan => "JH",
            _ => "GD"
        };
        var today = Clock.Now.Date;
        long count;
        // Deleted forms still count, so a number given to a form that was later deleted is not
        // handed out again.
        using (dataFilter.Disable<ISoftDelete>())
        {
            count = await requestFormRepository.CountAsync(x => x.FormType == formType && x.CreationTime >= today
                && x.CreationTime < today.AddDays(1)).ConfigureAwait(false);
        }
        // With three Move forms already created today the result is "YK", the date as yyyyMMdd,
        // then "0004".
        return $"{prefix}{today:yyyyMMdd}{count + 1:D4}";
    }

    /// <summary>
    /// 移库：明细的库存从原 SKU 转出（转出单），转入目标库房库位（转入单），单据完成
    /// </summary>
    public virtual async Task MoveAsync(RequestForm requestForm)
    {
        await requestFormRepository.EnsureCollectionLoadedAsync(requestForm, x => x.Items).ConfigureAwait(false);
        // Lines without a SKU or with a quantity of zero or less are dropped; the form fails if
        // none remain or any kept line lacks both a target room and a target shelf.
        var items = requestForm.Items.Where(x => x.ProductSkuId.HasValue && x.Num > 0).ToList();
        if (items.Count == 0 || items.Any(x => !x.ToRoomId.HasValue && !x.ToShelfId.HasValue))
        {
            throw new UserFriendlyException("移库明细必须指定库存和目标库房或库位！");
        }

        var outForm = NewForm(requestForm, StoreFormType.TransferOut);
        var inForm = NewForm(requestForm, StoreFormType.TransferIn);
        foreach (var item in items)
        {
            // GetAsync throws when the SKU no longer exists, so one missing SKU stops the whole
            // move before anything is saved.
            var sku = await productSkuRepository.GetAsync(item.ProductSkuId.Value).ConfigureAwait(false);
            outForm.Items.Add(new StoreFormItem(GuidGenerator.Create())
            {
                FormId = outForm.Id, ProductId = sku.ProductId, ProductSkuId = sku.Id, StoreRoomId = sku.RoomId,
                ShelfId = sku.ShelfId, ProductionDate = sku.ProductionDate, Num = item.Num, Remark = item.Remark
            });
            inForm.Items.Add(new StoreFormItem(GuidGenerator.Create())
            {
                FormId = inForm.Id, ProductId = sku.ProductId, StoreRoomId = item.ToRoomId ?? Guid.Empty,
                ShelfId = item.ToShelfId, ProductionDate = sku.ProductionDate, Num = item.Num, Remark = item.Remark
            });
        }

        // The transfer-out form is saved and processed before the transfer-in form, and each takes
        // its own batch number.
        foreach (var form in new[] { outForm, inForm })
        {
            form.Batch = await storeFormManager.NextBatchAsync().ConfigureAwait(false);
            await storeFormRepository.InsertAsync(form, autoSave: true).ConfigureAwait(false);
            await storeFormManager.CreateAsync(form, syncSkuOutRoom: false).ConfigureAwait(false);
        }

        // The request form is completed only after both store forms have gone through CreateAsync.
        requestForm.State = RequestFormState.Completed;
        await requestFormRepository.UpdateAsync(requestForm, autoSave: true).ConfigureAwait(false);
    }

    private StoreForm NewForm(RequestForm requestForm, StoreFormType formType)
    {
        var form = new StoreForm(GuidGenerator.Create())
        {
            FormType = formType,
            Title = $"{requestForm.Title}-{formType.GetDescription()}",
            RequestFormId = requestForm.Id,
            OperatorId = currentUser.Id,
            OperatorName = currentUser.Name ?? currentUser.UserName,
            OperationTime = Clock.Now,
            CreatorId = currentUser.Id
        };
        // The tenant is copied from the request form, not taken from the current tenant.
        ObjectHelper.TrySetProperty(form, x => x.TenantId, () => requestForm.TenantId);
        return form;
    }
}
