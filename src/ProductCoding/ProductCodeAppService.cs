/*
 * Assigns unique codes to products and maps codes back to products. CodingAsync checks that the
 * product exists and finds or creates the product's single ProductCode record. It adds one item
 * per requested code, saves, then looks up the supplier and factory names and publishes a
 * distributed event describing the coding. CodingBatchAsync runs CodingAsync once per entry.
 * GetListAsync returns the record's header with one page of its items, and GetProductByCodeAsync
 * looks up a product from one code.
 */
using Jalrinix.SparePartManagement.Permissions;
using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.SparePartManagement.Suppliers;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.ObjectMapping;

namespace Jalrinix.SparePartManagement.ProductCoding;

[Authorize]
public class ProductCodeAppService :
    SparePartManagementAppService,
    IProductCodeAppService
{
    private readonly IProductCodeRepository _productCodeRepository;
    private readonly IProductRepository _productRepository;
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly ISupplierRepository _supplierRepository;
    private readonly IProductFactoryRepository _productFactoryRepository;

    public ProductCodeAppService(
        IDistributedEventBus distributedEventBus,
        IProductCodeRepository productCodeRepository,
        IProductRepository productRepository,
        ISupplierRepository supplierRepository,
        IProductFactoryRepository productFactoryRepository
        )
    {
        _distributedEventBus = distributedEventBus;
        _productCodeRepository = productCodeRepository;
        _productRepository = productRepository;
        _supplierRepository = supplierRepository;
        _productFactoryRepository = productFactoryRepository;
    }

    public async Task<ProductCodeDto> CodingAsync(ProductCodingDto input)
    {
        // An unknown product throws before any ProductCode row is created or changed.
        var product = await _productRepository.FindAsync(input.ProductId).ConfigureAwait(false);
        if (product == null)
        {
            throw new UserFriendlyException(L["ProductNotFound"]);
        }

        var entity = await _productCodeRepository.FindByProductIdAsync(input.ProductId).ConfigureAwait(false);
        if (entity == null)
        {
            // A product that has never been coded gets its record here; autoSave writes it at
            // once, so the UpdateAsync below updates a row that already exists.
            entity = new ProductCode(GuidGenerator.Create(), input.ProductId, CurrentTenant.Id);
            await _productCodeRepository.InsertAsync(entity, autoSave: true).ConfigureAwait(false);
        }

        entity.AddCodeCount(input.Count);

        // Each pass adds one item with its own id and a code from a fresh GUID in "N" format (32
        // hex digits, no hyphens). A Count of 3 adds three items; a Count of zero or less adds
        // none.
        for (int i = 0; i < input.Count; i++)
        {
            var item = new ProductCodeItem(GuidGenerator.Create(), entity.Id, GuidGenerator.Create().ToString("N"));
            entity.Items.AddIfNotContains(item);
        }

        entity = await _productCodeRepository.UpdateAsync(entity, autoSave: true).ConfigureAwait(false);

        // Stays "" when the product has no supplier. When the supplier id points to no row, the
        // null-conditional sets it to null, so the event can carry either "" or null.
        string supplierName = "";
        if (product.SupplierId.HasValue)
        {
            var supplier = await _supplierRepository.FindAsync(product.SupplierId.Value).ConfigureAwait(false);
            supplierName = supplier?.SupplierName;
        }
        string factoryName = "";
        if (product.ProductFactoryId.HasValue)
        {
            var productFactory = await _productFactoryRepository.FindAsync(product.ProductFactoryId.Value).ConfigureAwait(false);
            factoryName = productFactory?.FactoryName;
        }
        // Published only after the update is saved. Num is the number of codes added by this call,
        // not the product's running total.
        await _distributedEventBus.PublishAsync(new ProductCodetedEto()
        {
            TenantId=CurrentTenant.Id,
            ProductId = input.ProductId,
            ProductName = product.Name,
            SpecificationName = product.Specification,
            SupplierName = supplierName,
            FactoryName = factoryName,
            Remark = product.Remark,
            ProductImages = product.Images,
            Num = input.Count
        }).ConfigureAwait(false);

        return ObjectMapper.Map<ProductCode, ProductCodeDto>(entity);
    }

    public async Task CodingBatchAsync(ProductCodingBatchDto input)
    {
        // A null or empty list returns without doing anything.
        if (input.Items.IsNullOrEmpty()) return;

        // Entries are coded one after another. A missing product throws, and the remaining entries
        // are not processed.
        foreach (var item in input.Items)
        {
            await CodingAsync(item).ConfigureAwait(false);
        }
    }

    public async Task<ProductCodeDto> GetListAsync(GetProductCodeRequestDto input)
    {
        var entity = await _productCodeRepository.FindByProductIdAsync(input.ProductId).ConfigureAwait(false);
        // Null means the product has never been coded.
        if (entity == null) return null;

        // Items are read as a separate page using SkipCount and MaxResultCount, and they replace
        // the mapped Items. The response therefore holds only that page, not every code.
        var items = await _productCodeRepository.GetItemsAsync(input.ProductId, input.SkipCount, input.MaxResultCount).ConfigureAwait(false);

        var dto = ObjectMapper.Map<ProductCode, ProductCodeDto>(entity);
        
        dto.Items = items.Select(x => ObjectMapper.Map<ProductCodeItem, ProductCodeItemDto>(x)).ToList();
        return dto;
    }

    public async Task<ProductDto> GetProductByCodeAsync(GetProductByCodeInput input)
    {
        var productCode= await _productCodeRepository.FindByCodeAsync(input.Code).ConfigureAwait(false);
        // An unknown code returns null instead of throwing. The product is loaded without its
        // details.
        if (productCode == null) return null;
        var product = await _productRepository.FindAsync(productCode.ProductId, includeDetails: false).ConfigureAwait(false);
        return ObjectMapper.Map<Product, ProductDto>(product);
    }
}
