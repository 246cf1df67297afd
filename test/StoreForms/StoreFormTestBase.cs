/*
 * Provides the shared arrangement for store-form tests. ArrangeAsync writes a unit, a room with
 * two areas and the direct in/out settings in one committed unit of work. It then creates a
 * product through its app service in a second unit of work and returns the ids and codes. InForm
 * and OutForm build the usual input shapes from that arrangement. The row readers query
 * repositories in their own unit of work, after the service calls have committed.
 */
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Settings;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Units;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.SettingManagement;

namespace Jalrinix.SparePartManagement.StoreForms;

/// <summary>A product, a room with two locations, and direct in/out store switched on.</summary>
public record StoreFormArrange(Guid ProductId, string ProductCode, string ProductName, Guid RoomId, string RoomCode, Guid ShelfId, string ShelfCode, Guid Shelf2Id);

public abstract class StoreFormTestBase(SparePartManagementTestFixture fixture) : SparePartManagementTestBase(fixture)
{
    protected async Task<StoreFormArrange> ArrangeAsync(bool? isMustReturned = null, Guid? categoryId = null)
    {
        // Eight hex characters of a new GUID suffix every code and name, so arrangements from
        // different tests in the same database don't collide.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var (unitId, roomId, shelfId, shelf2Id) = await WithUnitOfWorkAsync(async sp =>
        {
            // The unit is saved at once because autoSave is true. The product, created in a later
            // unit of work, refers to it by id.
            var unit = await sp.GetRequiredService<IRepository<Unit, Guid>>().InsertAsync(new Unit { UnitName = "个" }, true);
            var room = await sp.GetRequiredService<IRepository<StoreRoom, Guid>>().InsertAsync(new StoreRoom(Guid.NewGuid(), "R" + tag, "Room" + tag));
            var areas = sp.GetRequiredService<IRepository<StoreRoomArea, Guid>>();
            var area = await areas.InsertAsync(new StoreRoomArea(Guid.NewGuid(), room.Id, "A" + tag, "Area" + tag, "R" + tag + "-A" + tag));
            var area2 = await areas.InsertAsync(new StoreRoomArea(Guid.NewGuid(), room.Id, "B" + tag, "Area2" + tag, "R" + tag + "-B" + tag));
            // Both direct settings are switched on for the current tenant. Tests that switch them
            // off have to switch them back on.
            await SetDirectAsync(sp, true);
            return (unit.Id, room.Id, area.Id, area2.Id);
        });
        var product = await CallAsync<ProductsAppService, ProductDto>(s => s.CreateAsync(new ProductCreateDto
        {
            Name = "P" + tag, Specification = "S" + tag, Unit = unitId, IsMustReturned = isMustReturned, ProductCategoryId = categoryId
        }));
        // ShelfId and Shelf2Id are the ids of the two room areas, and ShelfCode is the code of the
        // first area.
        return new StoreFormArrange(product.Id, product.ProductCode, product.Name, roomId, "R" + tag, shelfId, "A" + tag, shelf2Id);
    }

    protected static async Task SetDirectAsync(IServiceProvider sp, bool enabled)
    {
        var settings = sp.GetRequiredService<ISettingManager>();
        await settings.SetForCurrentTenantAsync(SparePartManagementSettings.InStoreDirectIsEnabled, enabled.ToString());
        await settings.SetForCurrentTenantAsync(SparePartManagementSettings.OutStoreDirectIsEnabled, enabled.ToString());
    }

    /// <summary>
    /// Receives num units of the product at the given area, or at the first area by default. No sku
    /// is given, so two in forms at the same area end up in a single sku, as the tests assert.
    /// </summary>
    protected static StoreFormCreateDto InForm(StoreFormArrange arranged, decimal num, Guid? shelfId = null, bool isDraft = false) => new()
    {
        FormType = StoreFormType.ReceiveInStore,
        IsDraft = isDraft,
        Items = [new StoreFormItemCreateDto { ProductId = arranged.ProductId, RoomId = arranged.RoomId, ShelfId = shelfId ?? arranged.ShelfId, Num = num, ProductionDate = new DateTime(2024, 1, 1) }]
    };

    /// <summary>
    /// Sends out from a known sku, with no room or area. The type chooses between send-out, return
    /// and material forms.
    /// </summary>
    protected static StoreFormCreateDto OutForm(StoreFormArrange arranged, Guid skuId, decimal num, StoreFormType type = StoreFormType.SendOutStore) => new()
    {
        FormType = type,
        Items = [new StoreFormItemCreateDto { ProductId = arranged.ProductId, ProductSkuId = skuId, Num = num }]
    };

    protected Task<StoreFormDto> CreateAsync(StoreFormCreateDto input) => CallAsync<StoreFormsAppService, StoreFormDto>(s => s.CreateAsync(input));

    protected Task<List<ProductSku>> GetSkusAsync(Guid productId) => GetRowsAsync<ProductSku>(x => x.ProductId == productId);

    /// <summary>
    /// Reads in a fresh unit of work, so it sees only what earlier calls committed.
    /// </summary>
    protected Task<List<T>> GetRowsAsync<T>(System.Linq.Expressions.Expression<Func<T, bool>> predicate) where T : class, Volo.Abp.Domain.Entities.IEntity
        => WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<T>>().GetListAsync(predicate));
}
