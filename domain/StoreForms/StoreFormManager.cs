/*
 * Posts stock-in and stock-out forms against SKU stock and reverses them on cancel. CreateAsync
 * picks each item's SKU through GetOrCreateSkuAsync and checks that the quantity would not go
 * below zero. It then hands the signed change to PostAsync. CancelAsync sums the SKU snapshots
 * that PostAsync wrote for each item and posts the opposite amount. In this class, PostAsync is
 * the one place that changes a SKU's quantity and writes the SKU snapshot, product snapshot and
 * inventory record; it saves the unit of work after each item. Cancelling a return form also rolls
 * back the returned counts on the out form it returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Inventories;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.ProductStocks;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Units;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Uow;

namespace Jalrinix.SparePartManagement.StoreForms;

public class StoreFormManager(IStoreFormRepository storeFormRepository, IRepository<ProductSku, Guid> productSkuRepository,
    IProductSkuManager productSkuManager, IProductStockRepository productStockRepository, IInventoryManager inventoryManager,
    IRepository<StoreFormProductSkuSnapshoot, Guid> skuSnapshootRepository, IRepository<StoreFormProductSnapshoot, Guid> productSnapshootRepository,
    IRepository<Product, Guid> productRepository, IRepository<ProductCategory, Guid> productCategoryRepository, IRepository<Unit, Guid> unitRepository,
    IRepository<StoreRoom, Guid> storeRoomRepository, IRepository<StoreRoomArea, Guid> storeRoomAreaRepository,
    IUnitOfWorkManager unitOfWorkManager, IDataFilter dataFilter) : DomainService, IStoreFormManager
{
    /// <summary>
    /// 批次号：yyyyMMdd + 当天序号（含已删除单据）
    /// </summary>
    public virtual async Task<string> NextBatchAsync()
    {
        // The range runs from today's midnight to the next midnight by Clock.Now. Soft-deleted
        // forms are counted too, so the count does not drop when a form is deleted.
        var today = Clock.Now.Date;
        long count;
        using (dataFilter.Disable<ISoftDelete>())
        {
            count = await storeFormRepository.CountAsync(x => x.CreationTime >= today && x.CreationTime < today.AddDays(1)).ConfigureAwait(false);
        }
        // Example: two forms already created today give count 2, so the batch ends in 0003. The
        // sequence is zero-padded to four digits and simply grows longer past 9999.
        return $"{today:yyyyMMdd}{count + 1:D4}";
    }

    public virtual async Task<StoreForm> CreateAsync(StoreForm form, bool syncSkuOutRoom)
    {
        // Items must be loaded before the loop; otherwise the empty initial list would post
        // nothing.
        await storeFormRepository.EnsureCollectionLoadedAsync(form, x => x.Items).ConfigureAwait(false);
        // The direction is +1 for in-store and return types and -1 for the rest, and multiplying
        // it by Num gives the signed change.
        var direction = form.FormType.GetStockDirection();
        foreach (var item in form.Items)
        {
            var sku = await GetOrCreateSkuAsync(form, item, syncSkuOutRoom).ConfigureAwait(false);
            var diff = direction * item.Num;
            // Example: an out item of 3 against a SKU holding 5 gives diff -3 and leaves 2.
            // Against a SKU holding 2, it throws before this item is posted, though items earlier
            // in the loop have already been saved by PostAsync.
            if (sku.Num + diff < 0)
            {
                throw new UserFriendlyException($"库存不足，当前库存 {sku.Num:0.##}，需出库 {item.Num:0.##}");
            }
            // Records the SKU quantity as it stood before this item's change.
            item.NumBefore = sku.Num;
            await PostAsync(form, item, sku, diff, true).ConfigureAwait(false);
        }

        form.Status = form.FormType.GetSubmittedStatus();
        if (direction < 0)
        {
            // Only forms that reduce stock track pending returns; for the others, IsNeedReturn
            // keeps its current value.
            form.IsNeedReturn = form.Items.Any(x => x.IsMustReturned == true);
        }
        return await storeFormRepository.UpdateAsync(form, autoSave: true).ConfigureAwait(false);
    }

    public virtual async Task CancelAsync(Guid id, Guid userId)
    {
        var form = await storeFormRepository.GetAsync(id).ConfigureAwait(false);
        // Refusing invalid forms keeps a form from being reversed twice.
        if (form.IsDraft || form.IsInvalid)
        {
            throw new UserFriendlyException("草稿或已作废的单据不能作废！");
        }

        foreach (var item in form.Items.Where(x => x.ProductSkuId.HasValue))
        {
            // All snapshots for the item are summed, so the net change posted so far is undone.
            // Example: an out item's snapshot from 5 to 2 has DiffValue -3, which gives diff +3.
            // The reversal writes its own snapshot for the same item, so the sum is zero
            // afterwards.
            var posted = await skuSnapshootRepository.GetListAsync(x => x.StoreFormItemId == item.Id).ConfigureAwait(false);
            var diff = -posted.Sum(x => x.DiffValue);
            // Items with no net change are skipped, so no zero-change snapshots or records are
            // written.
            if (diff == 0)
            {
                continue;
            }
            var sku = await productSkuRepository.GetAsync(item.ProductSkuId.Value).ConfigureAwait(false);
            // isAccounOf false marks this as a reversal. userId replaces the form's operator on
            // the snapshot and on the inventory record.
            await PostAsync(form, item, sku, diff, false, userId).ConfigureAwait(false);
        }

        // 归还单作废：撤回原出库单明细的归还数量
        if (form.StoreFormId.HasValue)
        {
            var outForm = await storeFormRepository.FindAsync(form.StoreFormId.Value).ConfigureAwait(false);
            if (outForm != null)
            {
                foreach (var item in form.Items.Where(x => x.StoreFormItemId.HasValue))
                {
                    // Each return item subtracts its Num from the out item it returned, and
                    // CheckIsReturned recomputes that item's flag. An out item that cannot be
                    // found is skipped.
                    var outItem = outForm.Items.FirstOrDefault(x => x.Id == item.StoreFormItemId);
                    outItem?.SetReturnedCount(-item.Num);
                    outItem?.CheckIsReturned();
                }
                // Cancelling a return can only leave the out form less returned, so IsReturned is
                // cleared here but never set.
                if (outForm.Items.Any(x => x.IsMustReturned == true && !x.IsReturned))
                {
                    outForm.IsReturned = false;
                }
                // Material return forms also clear the out form's material-returned flag.
                if (form.FormType == StoreFormType.ReturnOutStoreMaterial)
                {
                    outForm.IsReturnedMaterial = false;
                }
                await storeFormRepository.UpdateAsync(outForm).ConfigureAwait(false);
            }
        }

        // The form is marked invalid only after every item's stock has been reversed.
        form.IsInvalid = true;
        form.Status = StoreFormStatus.Invalid;
        await storeFormRepository.UpdateAsync(form, autoSave: true).ConfigureAwait(false);
    }

    /// <summary>
    /// 入库：产品、库房、库位、生产日期对应的 SKU，没有则新建；其他：明细的 SKU
    /// </summary>
    protected virtual async Task<ProductSku> GetOrCreateSkuAsync(StoreForm form, StoreFormItem item, bool syncSkuOutRoom)
    {
        // A missing room is filled from the shelf's room, so both the SKU lookup and any new SKU
        // have a room.
        if (item.StoreRoomId == Guid.Empty && item.ShelfId.HasValue)
        {
            item.StoreRoomId = (await storeRoomAreaRepository.GetAsync(item.ShelfId.Value).ConfigureAwait(false)).RoomId;
        }

        if (form.FormType.IsInStore())
        {
            if (!item.ShelfId.HasValue)
            {
                throw new UserFriendlyException("请指定库位！");
            }
            // There is one SKU per product, room, shelf and production date. A later in-store item
            // with the same four values adds to the existing SKU.
            var sku = await productSkuRepository.FirstOrDefaultAsync(x => x.ProductId == item.ProductId && x.RoomId == item.StoreRoomId
                && x.ShelfId == item.ShelfId && x.ProductionDate == item.ProductionDate).ConfigureAwait(false);
            if (sku == null)
            {
                // A new SKU gets its expiry from the product through SetExpired. It is inserted
                // with autoSave before PostAsync updates its quantity.
                sku = new ProductSku(GuidGenerator.Create(), item.ProductId, item.StoreRoomId, item.ShelfId, item.ProductionDate, form.TenantId);
                sku.SetExpired(await productRepository.GetAsync(item.ProductId).ConfigureAwait(false));
                await productSkuRepository.InsertAsync(sku, autoSave: true).ConfigureAwait(false);
            }
            if (!string.IsNullOrEmpty(item.AssetCodes))
            {
                // Asset codes are appended with commas: existing A1 plus item B2 becomes A1,B2.
                sku.AssetCodes = string.IsNullOrEmpty(sku.AssetCodes) ? item.AssetCodes : sku.AssetCodes + "," + item.AssetCodes;
            }
            // Writing the SKU id back onto the item lets CancelAsync find the SKU for this item
            // later.
            item.ProductSkuId = sku.Id;
            return sku;
        }

        // Every other type, returns and checks included, must name an existing SKU, so return
        // types add stock back to that SKU rather than to a new one.
        if (!item.ProductSkuId.HasValue)
        {
            throw new UserFriendlyException("出库明细必须指定库存（SKU）！");
        }
        var itemSku = await productSkuRepository.GetAsync(item.ProductSkuId.Value).ConfigureAwait(false);
        // With syncSkuOutRoom, or when no room was given, the item's room and shelf are
        // overwritten with the SKU's.
        if (syncSkuOutRoom || item.StoreRoomId == Guid.Empty)
        {
            item.StoreRoomId = itemSku.RoomId;
            item.ShelfId = itemSku.ShelfId;
        }
        return itemSku;
    }

    /// <summary>
    /// 按 diff 改变 SKU 库存（同时更新产品库存），写 SKU 快照、产品快照和库存记录
    /// </summary>
    protected virtual async Task PostAsync(StoreForm form, StoreFormItem item, ProductSku sku, decimal diff, bool isAccounOf, Guid? operatorId = null)
    {
        var product = await productRepository.GetAsync(item.ProductId, includeDetails: false).ConfigureAwait(false);
        // Both before values are read before ChangeStockAsync, so they hold the quantities from
        // before the change. A missing product stock row counts as 0.
        var productBefore = (await productStockRepository.FindByProductIdAsync(item.ProductId).ConfigureAwait(false))?.TotalQuantity ?? 0;
        var before = sku.Num;
        // ChangeStockAsync changes sku.Num in place, and the snapshot's AfterNum reads that new
        // value.
        await productSkuManager.ChangeStockAsync(sku, diff).ConfigureAwait(false);
        await productSkuRepository.UpdateAsync(sku).ConfigureAwait(false);

        var room = await storeRoomRepository.FindAsync(sku.RoomId, includeDetails: false).ConfigureAwait(false);
        string unitTitle = product.Unit;
        // Product.Unit holds either a unit's Guid or a unit name. A Guid is resolved to the unit's
        // name, falling back to the raw text when no unit is found.
        if (Guid.TryParse(product.Unit, out var unitId))
        {
            unitTitle = (await unitRepository.FindAsync(unitId, includeDetails: false).ConfigureAwait(false))?.UnitName ?? unitTitle;
        }
        await skuSnapshootRepository.InsertAsync(new StoreFormProductSkuSnapshoot(GuidGenerator.Create())
        {
            TenantId = form.TenantId,
            ProductId = item.ProductId,
            ProductSkuId = sku.Id,
            StoreFormId = form.Id,
            StoreFormItemId = item.Id,
            BeforeNum = before,
            AfterNum = sku.Num,
            FactoryId = room?.FactoryId,
            ByAreaID = sku.ShelfId?.ToString(),
            ByOrgID = form.OrganizationUnitId,
            ByUser = operatorId ?? form.OperatorId,
            UnitTitle = unitTitle,
            ProductSkuName = product.Name
        }).ConfigureAwait(false);

        var category = product.ProductCategoryId.HasValue
            ? await productCategoryRepository.FindAsync(product.ProductCategoryId.Value, includeDetails: false).ConfigureAwait(false)
            : null;
        await productSnapshootRepository.InsertAsync(new StoreFormProductSnapshoot(GuidGenerator.Create())
        {
            TenantId = form.TenantId,
            ProductId = item.ProductId,
            StoreFormId = form.Id,
            StoreFormItemId = item.Id,
            BeforeNum = productBefore,
            AfterNum = productBefore + diff,
            ProductCategoryId = product.ProductCategoryId,
            ProductCategoryName = category?.Name
        }).ConfigureAwait(false);

        // On a reversal, the remark is the fixed cancel text instead of the item's remark. When
        // operatorId is passed, as CancelAsync does, it replaces the form's operator and the
        // operator name is sent as null.
        await inventoryManager.CreateAsync(item.ProductId, sku.Id, sku.RoomId, sku.ShelfId, before, diff, form.Id, form.Batch,
            isAccounOf, isAccounOf ? item.Remark : "作废", operatorId ?? form.OperatorId, operatorId.HasValue ? null : form.OperatorName).ConfigureAwait(false);

        // Saving per item stores the updated SKU quantity and the new rows before the next item is
        // handled.
        await unitOfWorkManager.Current.SaveChangesAsync().ConfigureAwait(false);
    }
}
