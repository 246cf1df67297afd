/*
 * Carries the domain rules for spare parts: it attaches a QR code from the product code, refuses
 * deletion while a part still has children, stock or store-form history, and refuses a second
 * product with the same name, specification, supplier and factory. It also decides whether a part
 * must be returned. Each check only reads the repositories and throws a warning-level
 * UserFriendlyException, so callers run it before they write.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.ProductCategories;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.StoreForms;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.Products;

public class ProductManager : DomainService, IProductManager
{
    private readonly IProductRepository _productRepository;
    private readonly IProductSkuRepository _productSkuRepository;
    private readonly IRepository<StoreFormItem> _storeFormItemRepository;
    private readonly IRepository<ProductCategory, Guid> _productCategoryRepository;

    public ProductManager(
        IProductRepository productRepository,
        IProductSkuRepository productSkuRepository,
        IRepository<StoreFormItem> storeFormItemRepository,
        IRepository<ProductCategory, Guid> productCategoryRepository)
    {
        _productRepository = productRepository;
        _productSkuRepository = productSkuRepository;
        _storeFormItemRepository = storeFormItemRepository;
        _productCategoryRepository = productCategoryRepository;
    }

    public virtual Task SetQrCodeAsync(Product product)
    {
        // A product without a code gets no QR code; with a code, AddQrCode ignores a second code
        // equal to one the product already holds.
        if (!product.ProductCode.IsNullOrWhiteSpace())
        {
            product.AddQrCode(new ProductQrCode(GuidGenerator.Create(), product.Id, product.ProductCode));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The checks run in order and stop at the first hit, so a part with both children and stock
    /// reports only the children message. Stock counts only SKUs with a non-zero quantity.
    /// </summary>
    public virtual async Task CheckDeletionAsync(Guid id)
    {
        if (await _productRepository.AnyAsync(x => x.ParentId == id))
        {
            throw new UserFriendlyException("该备件存在子备件，不能删除！", logLevel: LogLevel.Warning);
        }
        if (await _productSkuRepository.AnyAsync(x => x.ProductId == id && x.Num != 0))
        {
            throw new UserFriendlyException("该备件还有库存，不能删除！", logLevel: LogLevel.Warning);
        }
        if (await _storeFormItemRepository.AnyAsync(x => x.ProductId == id))
        {
            throw new UserFriendlyException("该备件已有出入库记录，不能删除！", logLevel: LogLevel.Warning);
        }
    }

    public virtual async Task CheckProductAsync(string name, string? specification, Guid? supplierId, Guid? productFactoryId, Guid excludeId)
    {
        // excludeId lets an update skip the product itself; on create, a new or empty id matches
        // no row. Null fields match only null, so two parts both without a supplier count as
        // equal.
        if (await _productRepository.AnyAsync(x => x.Id != excludeId
            && x.Name == name
            && x.Specification == specification
            && x.SupplierId == supplierId
            && x.ProductFactoryId == productFactoryId))
        {
            throw new UserFriendlyException("相同名称规格厂家供应商的产品已存在！", logLevel: LogLevel.Warning);
        }
    }

    /// <summary>
    /// The product's own flag when set, else the flag of its category or the nearest category above it.
    /// </summary>
    public virtual async Task<bool> IsMustReturnedAsync(Guid productId)
    {
        var product = (await _productRepository.GetQueryableAsync())
            .Where(x => x.Id == productId)
            .Select(x => new { x.IsMustReturned, x.ProductCategoryId })
            .FirstOrDefault();
        if (product == null) return false;
        if (product.IsMustReturned.HasValue) return product.IsMustReturned.Value;

        var categoryId = product.ProductCategoryId;
        // The walk goes up through parent categories and stops at the first category with the flag
        // set. The cap of 20 steps ends the walk with false, so ParentId links that loop back
        // cannot keep it running.
        for (var depth = 0; categoryId.HasValue && depth < 20; depth++)
        {
            var category = await _productCategoryRepository.FindAsync(categoryId.Value, includeDetails: false);
            if (category == null) return false;
            if (category.IsMustReturned.HasValue) return category.IsMustReturned.Value;
            categoryId = category.ParentId;
        }
        return false;
    }
}
