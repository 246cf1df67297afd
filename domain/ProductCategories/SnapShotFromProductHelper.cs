using Jalrinix.SparePartManagement.StoreForms;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.ProductCategories;

/// <summary>
/// Keeps the category name that the product snapshots of the store forms copied from a category
/// right after the category changes.
/// </summary>
public class SnapShotFromProductHelper(
    IProductCategoryRepository productCategoryRepository,
    IRepository<StoreFormProductSnapshoot, Guid> productSnapshootRepository) : ITransientDependency
{
    public virtual async Task UpdateSnapShotAsync(Guid productCategoryId)
    {
        var category = await productCategoryRepository.GetAsync(productCategoryId).ConfigureAwait(false);
        var snapshoots = await productSnapshootRepository
            .GetListAsync(x => x.ProductCategoryId == productCategoryId && x.ProductCategoryName != category.Name)
            .ConfigureAwait(false);
        foreach (var snapshoot in snapshoots)
        {
            snapshoot.ProductCategoryName = category.Name;
        }

        await productSnapshootRepository.UpdateManyAsync(snapshoots).ConfigureAwait(false);
    }
}
