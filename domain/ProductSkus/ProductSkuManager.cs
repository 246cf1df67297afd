/*
 * Stock movements at SKU level. TryOutStoreAsync plans which SKUs an outbound quantity comes from
 * without changing them. ChangeStockAsync applies a signed change to a SKU and to the product's
 * ProductStock total, creating that total on first use.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.ProductStocks;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.ProductSkus;

public class ProductSkuManager : DomainService, IProductSkuManager
{
    private readonly IProductSkuRepository _productSkuRepository;
    private readonly IProductStockRepository _productStockRepository;

    public ProductSkuManager(IProductSkuRepository productSkuRepository, IProductStockRepository productStockRepository)
    {
        _productSkuRepository = productSkuRepository;
        _productStockRepository = productStockRepository;
    }

    /// <summary>
    /// Takes the SKUs with stock first in, first out (earliest production date, then earliest stored) until the number is covered.
    /// </summary>
    public virtual async Task<ProductSkuOutStoreResult> TryOutStoreAsync(Guid productId, Guid? roomId, decimal num)
    {
        // Only SKUs with positive Num are read. Dated SKUs sort first, because false orders before
        // true, by oldest production date; undated SKUs go last, and ties fall back to oldest
        // creation.
        var skus = (await _productSkuRepository.GetQueryableAsync())
            .Where(x => x.ProductId == productId && x.Num > 0)
            .WhereIf(roomId.HasValue, x => x.RoomId == roomId)
            .OrderBy(x => x.ProductionDate == null).ThenBy(x => x.ProductionDate).ThenBy(x => x.CreationTime)
            .ToList();

        // Num 10 over SKUs of 4 and 8 gives takes of 4 and 6 with RemainNum 0; over a single SKU
        // of 3 it gives 3 with RemainNum 7, left for the caller to handle.
        var result = new ProductSkuOutStoreResult { RemainNum = num };
        foreach (var sku in skus)
        {
            // A zero or negative num returns no SKUs and leaves RemainNum equal to num.
            if (result.RemainNum <= 0) break;
            var take = Math.Min(sku.Num, result.RemainNum);
            result.SkuOutNums.Add(new ProductSkuOutNum { ProductSku = sku, Num = take });
            result.RemainNum -= take;
        }
        return result;
    }

    public virtual async Task ChangeStockAsync(ProductSku sku, decimal diff)
    {
        // The SKU is changed in memory only; saving it is left to the caller, while the total
        // below is saved at once.
        sku.ChangeNum(diff);
        var stock = await _productStockRepository.FindByProductIdAsync(sku.ProductId);
        if (stock == null)
        {
            // A new total starts at zero, so it becomes diff itself, which is negative when the
            // first change is an outflow.
            stock = new ProductStock(GuidGenerator.Create(), sku.ProductId, sku.TenantId);
            stock.ChangeQuantity(diff);
            await _productStockRepository.InsertAsync(stock, autoSave: true);
        }
        else
        {
            stock.ChangeQuantity(diff);
            await _productStockRepository.UpdateAsync(stock, autoSave: true);
        }
    }
}
