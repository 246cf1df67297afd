/*
 * Recounts a product's children when told that they changed, saves the count at once, then
 * recounts each child the same way.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Local;

namespace Jalrinix.SparePartManagement.Products;

/// <summary>
/// Sets the child count of the parent and of each product below it.
/// </summary>
public class ProductParentIdChangedEventHandler : ILocalEventHandler<ProductParentIdChangedEvent>, ITransientDependency
{
    private readonly IProductRepository _productRepository;

    public ProductParentIdChangedEventHandler(IProductRepository productRepository)
    {
        _productRepository = productRepository;
    }

    public virtual async Task HandleEventAsync(ProductParentIdChangedEvent eventData)
    {
        var parent = await _productRepository.FindAsync(eventData.ParentId, includeDetails: false);
        if (parent == null) return;
        var children = await _productRepository.GetListAsync(x => x.ParentId == parent.Id);
        parent.SetChildCount(children.Count);
        await _productRepository.UpdateAsync(parent, autoSave: true);
        foreach (var child in children)
        {
            // The recursion walks the whole subtree depth first, one query and one save per
            // product.
            await HandleEventAsync(new ProductParentIdChangedEvent { ParentId = child.Id });
        }
    }
}
