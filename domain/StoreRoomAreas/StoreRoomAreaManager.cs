/*
 * Checks a shelf against the product categories it allows, and reports whether any positive stock
 * sits on a shelf.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.ProductSkus;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.StoreRoomAreas;

public class StoreRoomAreaManager(
    IStoreRoomAreaRepository storeRoomAreaRepository,
    IRepository<ProductSku, Guid> productSkuRepository) : DomainService, IStoreRoomAreaManager
{
    public virtual async Task CheckCategoryAsync(Guid shelfId, Guid productCategoryId)
    {
        var area = await storeRoomAreaRepository.GetAsync(shelfId).ConfigureAwait(false);
        // The category list must be loaded first: an unloaded list stays empty, and an empty list
        // counts as allowing every category.
        await storeRoomAreaRepository.EnsureCollectionLoadedAsync(area, x => x.ProductCategories).ConfigureAwait(false);
        if (!area.IsCategoryAllowed(productCategoryId))
            throw new UserFriendlyException($"库位{area.FullName ?? area.Code}不能存放此类别的备件！");
    }

    public virtual async Task<bool> IsEmptyAsync(Guid storeRoomAreaId)
    {
        // SKUs at the shelf with zero or negative quantity do not count as stock.
        return !await productSkuRepository.AnyAsync(x => x.ShelfId == storeRoomAreaId && x.Num > 0)
            .ConfigureAwait(false);
    }
}
