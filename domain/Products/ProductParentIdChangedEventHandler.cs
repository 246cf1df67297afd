using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Local;

namespace Jalrinix.SparePartManagement.Products;

/// <summary>
/// Sets the parent's child count from its children.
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
        parent.SetChildCount((int)await _productRepository.CountAsync(x => x.ParentId == parent.Id));
        await _productRepository.UpdateAsync(parent, autoSave: true);
    }
}
