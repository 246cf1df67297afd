/*
 * Creates, updates and finds-or-creates manufacturers. Creation stamps the current tenant and
 * saves at once. An update loads the factory, overwrites every editable field with the given
 * values, nulls included, and saves it.
 */
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.ProductFactories;

public class ProductFactoryManager : DomainService
{
    private readonly IProductFactoryRepository _productFactoryRepository;

    public ProductFactoryManager(IProductFactoryRepository productFactoryRepository)
    {
        _productFactoryRepository = productFactoryRepository;
    }

    public virtual async Task<ProductFactory> CreateAsync(string factoryName, string? factoryCode, string? address, string? contacts, string? tel)
    {
        var productFactory = new ProductFactory(GuidGenerator.Create(), factoryName, factoryCode, address, contacts, tel)
        {
            TenantId = CurrentTenant.Id
        };

        // autoSave flushes the insert at once rather than at the end of the unit of work.
        return await _productFactoryRepository.InsertAsync(productFactory, autoSave: true);
    }

    public virtual async Task<ProductFactory> UpdateAsync(Guid id, string factoryName, string? factoryCode, string? address, string? contacts, string? tel)
    {
        // GetAsync throws when no factory has the id, so an update never creates a factory.
        var productFactory = await _productFactoryRepository.GetAsync(id);

        productFactory.FactoryName = factoryName;
        productFactory.FactoryCode = factoryCode;
        productFactory.Address = address;
        productFactory.Contacts = contacts;
        productFactory.Tel = tel;

        return await _productFactoryRepository.UpdateAsync(productFactory);
    }

    /// <summary>
    /// The factory of the name, created when none has it.
    /// </summary>
    public virtual async Task<ProductFactory> CreateIfNotContainesAsync(string name)
    {
        // The name is used as given. A factory created here has only its name set, with code,
        // address, contacts and tel all null.
        return await _productFactoryRepository.FindByNameAsync(name)
               ?? await CreateAsync(name, null, null, null, null);
    }
}
