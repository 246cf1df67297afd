using System;
using System.Threading.Tasks;

namespace Jalrinix.SparePartManagement.Products;

public interface IProductManager
{
    /// <summary>
    /// Makes the product findable by scanning its code.
    /// </summary>
    Task SetQrCodeAsync(Product product);

    /// <summary>
    /// Throws when the product is in use (children, stock or forms).
    /// </summary>
    Task CheckDeletionAsync(Guid id);

    /// <summary>
    /// Throws when another product has the same name, specification, supplier and factory.
    /// </summary>
    Task CheckProductAsync(string name, string? specification, Guid? supplierId, Guid? productFactoryId, Guid excludeId);

    Task<bool> IsMustReturnedAsync(Guid productId);
}
