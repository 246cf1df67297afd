using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalrinix.SparePartManagement.ProductSkus;

public interface IProductSkuManager
{
    /// <summary>
    /// Proposes SKUs of the product in the room to take <paramref name="num"/> from.
    /// </summary>
    Task<ProductSkuOutStoreResult> TryOutStoreAsync(Guid productId, Guid? roomId, decimal num);

    /// <summary>
    /// Changes the SKU's number and the product's total stock by <paramref name="diff"/>.
    /// </summary>
    Task ChangeStockAsync(ProductSku sku, decimal diff);
}

public class ProductSkuOutStoreResult
{
    public List<ProductSkuOutNum> SkuOutNums { get; set; } = new();

    /// <summary>
    /// The part of the number that no SKU covers.
    /// </summary>
    public decimal RemainNum { get; set; }
}

public class ProductSkuOutNum
{
    public ProductSku ProductSku { get; set; }

    public decimal Num { get; set; }
}
