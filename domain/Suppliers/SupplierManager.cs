/*
 * Domain service that writes suppliers through ISupplierRepository. Creation gives the supplier a
 * new Guid and the current tenant and saves it at once. Update loads the supplier by id,
 * overwrites every field and writes it back. The find-or-create method reuses CreateAsync for a
 * name with no supplier.
 */
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.Suppliers;

public class SupplierManager : DomainService
{
    private readonly ISupplierRepository _supplierRepository;

    public SupplierManager(ISupplierRepository supplierRepository)
    {
        _supplierRepository = supplierRepository;
    }

    public virtual async Task<Supplier> CreateAsync(string supplierName, string? supplierCode, string? supplierAddress, string? contacts, string? tel)
    {
        var supplier = new Supplier(GuidGenerator.Create(), supplierName, supplierCode, supplierAddress, contacts, tel)
        {
            TenantId = CurrentTenant.Id
        };

        // autoSave: true saves the insert right away instead of waiting for the unit of work to
        // finish.
        return await _supplierRepository.InsertAsync(supplier, autoSave: true);
    }

    public virtual async Task<Supplier> UpdateAsync(Guid id, string supplierName, string? supplierCode, string? supplierAddress, string? contacts, string? tel)
    {
        // GetAsync throws when no supplier has the id, so updating a missing supplier fails rather
        // than inserting one.
        var supplier = await _supplierRepository.GetAsync(id);

        // Every field is replaced, so passing null for an optional field clears it.
        supplier.SupplierName = supplierName;
        supplier.SupplierCode = supplierCode;
        supplier.SupplierAddress = supplierAddress;
        supplier.Contacts = contacts;
        supplier.Tel = tel;

        return await _supplierRepository.UpdateAsync(supplier);
    }

    /// <summary>
    /// The supplier of the name, created when none has it.
    /// </summary>
    public virtual async Task<Supplier> CreareIfNotContainesAsync(string name)
    {
        // When no supplier has the name, the new supplier gets only that name; code, address,
        // contacts and telephone stay null.
        return await _supplierRepository.FindByNameAsync(name)
               ?? await CreateAsync(name, null, null, null, null);
    }
}
