/*
 * Exercises the master-data application services in-process through CallAsync: suppliers, product
 * factories, tags and store boxes, plus one call to the enum helper. Each test makes a random
 * 8-character key and puts it into every name and code it creates. Filters on that key therefore
 * match only the rows this test made, whatever other rows exist. Exports take two steps: a token
 * from GetDownloadTokenAsync, then the Excel file, which is read back with MiniExcel into the
 * export DTO. Each test deletes what it created and ends by checking that a filter on its key
 * counts zero.
 */
using Jalrinix.SparePartManagement.Helper;
using Jalrinix.SparePartManagement.ProductFactories;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreBoxes;
using Jalrinix.SparePartManagement.StoreBoxes.Dtos;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Jalrinix.SparePartManagement.Suppliers;
using Jalrinix.SparePartManagement.Tags;
using Jalrinix.Utility;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Jalrinix.SparePartManagement.MasterData;

public class MasterDataTests(SparePartManagementTestFixture fixture) : SparePartManagementTestBase(fixture)
{
    /// <summary>
    /// The "N" format has no hyphens, so this gives the first 8 hex digits of a new Guid, for
    /// example "3f2a9c1b": short, yet unlikely to repeat between tests.
    /// </summary>
    private static string NewKey() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// MiniExcel's Query&lt;T&gt; reads the first sheet of the returned workbook and maps its
    /// header columns onto T's properties.
    /// </summary>
    private static List<T> Rows<T>(IRemoteStreamContent file) where T : class, new() => file.GetStream().Query<T>().ToList();

    [Fact]
    public async Task Suppliers_crud_filters_paging_export_and_create_by_name()
    {
        var key = NewKey();
        // Input("a") gives name "a"+key, code "Ca"+key, address "Aa"+key, contacts "Pa"+key and
        // tel "Ta"+key; each field has its own prefix, so a filter on any one field can single out
        // one supplier.
        SupplierUpdateDto Input(string x) => new() { SupplierName = x + key, SupplierCode = "C" + x + key, SupplierAddress = "A" + x + key, Contacts = "P" + x + key, Tel = "T" + x + key };
        Task<PagedResultDto<SupplierDto>> List(GetSuppliersInput input) => CallAsync<SuppliersAppService, PagedResultDto<SupplierDto>>(s => s.GetListAsync(input));

        var a = await CallAsync<SuppliersAppService, SupplierDto>(s => s.CreateAsync(Input("a")));
        // b is created from "x" and then updated to "b", so every later check on b's values tests
        // what the update wrote; the Tel "Tb"+key read back proves the update was stored.
        var b = await CallAsync<SuppliersAppService, SupplierDto>(s => s.CreateAsync(Input("x")));
        await CallAsync<SuppliersAppService, SupplierDto>(s => s.UpdateAsync(b.Id, Input("b")));
        Assert.Equal("Tb" + key, (await CallAsync<SuppliersAppService, SupplierDto>(s => s.GetAsync(b.Id))).Tel);

        // Each filter field used alone must return only b; the last case shows that FilterText
        // also searches the contacts field.
        foreach (var input in new GetSuppliersInput[]
                 {
                     new() { SupplierName = "b" + key }, new() { SupplierCode = "Cb" + key }, new() { SupplierAddress = "Ab" + key },
                     new() { Contacts = "Pb" + key }, new() { Tel = "Tb" + key }, new() { FilterText = "Pb" + key }
                 })
        {
            Assert.Equal(b.Id, (await List(input)).Items.Single().Id);
        }

        // Both suppliers contain the key, so TotalCount is 2 whatever the paging. Sorted by name
        // descending the order is "b…", "a…", and skipping 1 with a page size of 1 leaves only a.
        var page = await List(new GetSuppliersInput { FilterText = key, Sorting = "SupplierName desc", MaxResultCount = 1, SkipCount = 1 });
        Assert.Equal(2, page.TotalCount);
        Assert.Equal(a.Id, page.Items.Single().Id);

        var token = await CallAsync<SuppliersAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync());
        // The names are sorted before comparing, so the test does not depend on the row order of
        // the file.
        var file = await CallAsync<SuppliersAppService, IRemoteStreamContent>(s => s.GetListAsExcelFileAsync(new SupplierExcelDownloadDto { DownloadToken = token.Token, FilterText = key }));
        Assert.Equal(new[] { "a" + key, "b" + key }, Rows<SupplierExcelDto>(file).Select(x => x.SupplierName).Order());
        // Appending "x" to a valid token makes it invalid, and the export is refused with an
        // authorization error.
        await Assert.ThrowsAsync<AbpAuthorizationException>(() =>
            CallAsync<SuppliersAppService, IRemoteStreamContent>(s => s.GetListAsExcelFileAsync(new SupplierExcelDownloadDto { DownloadToken = token.Token + "x" })));

        // Asking for an existing name ("a"+key) returns supplier a itself, while an unknown name
        // creates a new supplier.
        Assert.Equal(a.Id, (await CallAsync<SuppliersAppService, SupplierDto>(s => s.CreateByNameAsync("a" + key))).Id);
        var created = await CallAsync<SuppliersAppService, SupplierDto>(s => s.CreateByNameAsync("c" + key));
        Assert.NotEqual(a.Id, created.Id);

        await CallAsync<SuppliersAppService>(s => s.DeleteAsync(a.Id));
        // The batch delete removes b and the supplier made by name, so with a deleted above all
        // three are gone and the key filter counts zero.
        await CallAsync<SuppliersAppService>(s => s.DeleteBatchAsync(new DeleteBatchDto { Ids = [b.Id, created.Id] }));
        Assert.Equal(0, (await List(new GetSuppliersInput { FilterText = key })).TotalCount);
    }

    [Fact]
    public async Task Factories_crud_filters_paging_export_and_create_by_name()
    {
        var key = NewKey();
        // Same scheme as the supplier test, with a prefix per field so that each filter below can
        // select factory b alone.
        ProductFactoryUpdateDto Input(string x) => new() { FactoryName = x + key, FactoryCode = "C" + x + key, Address = "A" + x + key, Contacts = "P" + x + key, Tel = "T" + x + key };
        Task<PagedResultDto<ProductFactoryDto>> List(GetProductFactoriesInput input) => CallAsync<ProductFactoriesAppService, PagedResultDto<ProductFactoryDto>>(s => s.GetListAsync(input));

        var a = await CallAsync<ProductFactoriesAppService, ProductFactoryDto>(s => s.CreateAsync(Input("a")));
        var b = await CallAsync<ProductFactoriesAppService, ProductFactoryDto>(s => s.CreateAsync(Input("x")));
        await CallAsync<ProductFactoriesAppService, ProductFactoryDto>(s => s.UpdateAsync(b.Id, Input("b")));
        // b was created from "x", so an address of "Ab"+key shows that the update was stored.
        Assert.Equal("Ab" + key, (await CallAsync<ProductFactoriesAppService, ProductFactoryDto>(s => s.GetAsync(b.Id))).Address);

        // Here FilterText is given b's code, which shows that it also searches the factory code.
        foreach (var input in new GetProductFactoriesInput[]
                 {
                     new() { FactoryName = "b" + key }, new() { FactoryCode = "Cb" + key }, new() { Address = "Ab" + key },
                     new() { Contacts = "Pb" + key }, new() { Tel = "Tb" + key }, new() { FilterText = "Cb" + key }
                 })
        {
            Assert.Equal(b.Id, (await List(input)).Items.Single().Id);
        }

        // With no skip, descending name order puts "b…" first, so the one-item page holds b, while
        // TotalCount still counts both.
        var page = await List(new GetProductFactoriesInput { FilterText = key, Sorting = "FactoryName desc", MaxResultCount = 1 });
        Assert.Equal(2, page.TotalCount);
        Assert.Equal(b.Id, page.Items.Single().Id);

        var token = await CallAsync<ProductFactoriesAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync());
        // The export is filtered by FactoryName alone, so the sheet must hold exactly b's row.
        var file = await CallAsync<ProductFactoriesAppService, IRemoteStreamContent>(s => s.GetListAsExcelFileAsync(new ProductFactoryExcelDownloadDto { DownloadToken = token.Token, FactoryName = "b" + key }));
        Assert.Equal("Cb" + key, Rows<ProductFactoryExcelDto>(file).Single().FactoryCode);
        // An empty download token is refused like a wrong one.
        await Assert.ThrowsAsync<AbpAuthorizationException>(() =>
            CallAsync<ProductFactoriesAppService, IRemoteStreamContent>(s => s.GetListAsExcelFileAsync(new ProductFactoryExcelDownloadDto { DownloadToken = "" })));

        // CreateByNameAsync with b's name returns b rather than creating another factory.
        Assert.Equal(b.Id, (await CallAsync<ProductFactoriesAppService, ProductFactoryDto>(s => s.CreateByNameAsync("b" + key))).Id);

        await CallAsync<ProductFactoriesAppService>(s => s.DeleteAsync(a.Id));
        await CallAsync<ProductFactoriesAppService>(s => s.DeleteBatchAsync(new DeleteBatchDto { Ids = [b.Id] }));
        Assert.Equal(0, (await List(new GetProductFactoriesInput { FilterText = key })).TotalCount);
    }

    [Fact]
    public async Task Tags_crud_usage_count_range_export()
    {
        var key = NewKey();
        Task<PagedResultDto<TagDto>> List(GetTagsInput input) => CallAsync<TagsAppService, PagedResultDto<TagDto>>(s => s.GetListAsync(input));

        var ids = new List<Guid>();
        // Tags named key+"1", key+"5" and key+"9" get usage counts of 1, 5 and 9; ids keeps them
        // in that order.
        foreach (var count in new[] { 1, 5, 9 })
        {
            ids.Add((await CallAsync<TagsAppService, TagDto>(s => s.CreateAsync(new TagCreateDto { Name = key + count, UsageCount = count }))).Id);
        }

        // The third tag is renamed and its usage count is raised to 10, so the counts become 1, 5
        // and 10.
        await CallAsync<TagsAppService, TagDto>(s => s.UpdateAsync(ids[2], new TagUpdateDto { Name = key + "9b", UsageCount = 10 }));
        Assert.Equal(10, (await CallAsync<TagsAppService, TagDto>(s => s.GetAsync(ids[2]))).UsageCount);

        // A name filter of key matches all three names. The range 2..10 drops the count of 1 and
        // keeps 10, so the upper bound is inclusive, and descending usage order gives the tag with
        // 10, then the one with 5.
        var range = await List(new GetTagsInput { Name = key, UsageCountMin = 2, UsageCountMax = 10, Sorting = "UsageCount desc" });
        Assert.Equal(new[] { ids[2], ids[1] }, range.Items.Select(x => x.Id));
        // With an upper bound of 4, only the tag with a count of 1 is left.
        Assert.Equal(ids[0], (await List(new GetTagsInput { FilterText = key, UsageCountMax = 4 })).Items.Single().Id);

        var token = await CallAsync<TagsAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync());
        // A lower bound of 5 keeps the counts 5 and 10, so the lower bound is inclusive too.
        var file = await CallAsync<TagsAppService, IRemoteStreamContent>(s => s.GetListAsExcelFileAsync(new TagExcelDownloadDto { DownloadToken = token.Token, Name = key, UsageCountMin = 5 }));
        Assert.Equal(new[] { 5, 10 }, Rows<TagExcelDto>(file).Select(x => x.UsageCount).Order());
        // A well-formed but never-issued token is also refused.
        await Assert.ThrowsAsync<AbpAuthorizationException>(() =>
            CallAsync<TagsAppService, IRemoteStreamContent>(s => s.GetListAsExcelFileAsync(new TagExcelDownloadDto { DownloadToken = Guid.NewGuid().ToString("N") })));

        await CallAsync<TagsAppService>(s => s.DeleteAsync(ids[0]));
        // Skip(1) leaves the tags with counts 5 and 10; together with the single delete above,
        // this removes all three.
        await CallAsync<TagsAppService>(s => s.DeleteBatchAsync(new DeleteBatchDto { Ids = ids.Skip(1).ToList() }));
        Assert.Equal(0, (await List(new GetTagsInput { Name = key })).TotalCount);
    }

    [Fact]
    public async Task Store_boxes_codes_list_update_link_and_delete()
    {
        var key = NewKey();
        var productId = Guid.NewGuid();
        // The suggested product id is a random Guid with no product row behind it, so suggestions
        // are stored by id and need no existing product.
        var box = await CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.CreateAsync(new CreateUpdateStoreBoxDto { Code = "B" + key, Description = "small " + key, Suggests = [productId] }));
        Assert.Equal([productId], (await CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.GetAsync(box.Id))).Suggests);
        // Reusing the code "B"+key is rejected, so box codes must be unique.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.CreateAsync(new CreateUpdateStoreBoxDto { Code = "B" + key })));

        // With only a prefix given, the code is generated as the prefix, a hyphen and a six-digit
        // sequence; because the prefix is new for this key, numbering starts at 000001.
        var first = await CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.CreateAsync(new CreateUpdateStoreBoxDto { CodePrefix = "N" + key }));
        var second = await CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.CreateAsync(new CreateUpdateStoreBoxDto { CodePrefix = "N" + key, Description = "big" }));
        Assert.Equal(("N" + key + "-000001", "N" + key + "-000002"), (first.Code, second.Code));

        Assert.Equal(box.Id, (await CallAsync<StoreBoxAppService, PagedResultDto<StoreBoxDto>>(s => s.GetListAsync(new StoreBoxGetListInput { Filter = "small " + key }))).Items.Single().Id);
        // The Filter also matches codes; descending code order lists the -000002 box before the
        // -000001 box.
        var byCode = await CallAsync<StoreBoxAppService, PagedResultDto<StoreBoxDto>>(s => s.GetListAsync(new StoreBoxGetListInput { Filter = "N" + key, Sorting = "Code desc" }));
        Assert.Equal(new[] { second.Id, first.Id }, byCode.Items.Select(x => x.Id));

        // Updating the first box to an existing code is rejected just like a duplicate create.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.UpdateAsync(first.Id, new CreateUpdateStoreBoxDto { Code = "B" + key })));
        var updated = await CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.UpdateAsync(first.Id, new CreateUpdateStoreBoxDto { Code = "U" + key, Description = "d", Length = 2 }));
        Assert.Equal(("U" + key, "d", (decimal?)2), (updated.Code, updated.Description, updated.Length));
        var otherProductId = Guid.NewGuid();
        // The suggestions come back in no asserted order, so both sides are sorted before they are
        // compared.
        var suggested = await CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.UpdateAsync(box.Id, new CreateUpdateStoreBoxDto { Suggests = [productId, otherProductId] }));
        Assert.Equal(new[] { productId, otherProductId }.Order(), suggested.Suggests.Order());
        Assert.Equal(new[] { productId, otherProductId }.Order(), (await CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.GetAsync(box.Id))).Suggests.Order());
        // The list given replaces the suggestions: a product left out is dropped.
        await CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.UpdateAsync(box.Id, new CreateUpdateStoreBoxDto { Suggests = [otherProductId] }));
        Assert.Equal([otherProductId], (await CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.GetAsync(box.Id))).Suggests);

        // Linking to an area id that does not exist is refused.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<StoreBoxAppService>(s => s.LinkToStoreAreaAsync(new StoreBoxLinkToStoreAreaDto { StoreBoxId = box.Id, StoreAreaId = Guid.NewGuid() })));
        // Writes a room, a shelf in that room, a product and a SKU of that product on the shelf
        // with quantity 3 straight through the repositories in one unit of work, and returns the
        // shelf id.
        var shelfId = await WithUnitOfWorkAsync(async sp =>
        {
            var room = await sp.GetRequiredService<IRepository<StoreRoom, Guid>>().InsertAsync(new StoreRoom(Guid.NewGuid(), "R" + key, "Room"));
            var shelf = await sp.GetRequiredService<IRepository<StoreRoomArea, Guid>>().InsertAsync(new StoreRoomArea(Guid.NewGuid(), room.Id, "S" + key, "Shelf"));
            var product = await sp.GetRequiredService<IRepository<Product, Guid>>().InsertAsync(new Product(Guid.NewGuid()) { Name = "P" + key, ProductCode = "P" + key });
            var sku = new ProductSku(Guid.NewGuid(), product.Id, room.Id, shelf.Id, null, null);
            sku.ChangeNum(3);
            await sp.GetRequiredService<IRepository<ProductSku, Guid>>().InsertAsync(sku);
            return shelf.Id;
        });
        // Once the shelf exists, the same kind of link succeeds and is stored on the box.
        await CallAsync<StoreBoxAppService>(s => s.LinkToStoreAreaAsync(new StoreBoxLinkToStoreAreaDto { StoreBoxId = box.Id, StoreAreaId = shelfId }));
        Assert.Equal(shelfId, (await CallAsync<StoreBoxAppService, StoreBoxDto>(s => s.GetAsync(box.Id))).StoreRoomAreaId);
        // The box, now linked to the shelf that holds the SKU with quantity 3, cannot be deleted.
        await Assert.ThrowsAsync<UserFriendlyException>(() => CallAsync<StoreBoxAppService>(s => s.DeleteAsync(box.Id)));

        await CallAsync<StoreBoxAppService>(s => s.DeleteAsync(first.Id));
        await CallAsync<StoreBoxAppService>(s => s.DeleteBatchAsync(new DeleteBatchDto { Ids = [second.Id] }));
        // Only the two generated "N"+key boxes are deleted; the linked box stays, and the "N"+key
        // filter does not match it.
        Assert.Equal(0, (await CallAsync<StoreBoxAppService, PagedResultDto<StoreBoxDto>>(s => s.GetListAsync(new StoreBoxGetListInput { Filter = "N" + key }))).TotalCount);
    }

    [Fact]
    public async Task Enum_helper_answers()
    {
        // GetEnums is synchronous, so its result is wrapped in Task.FromResult to fit the
        // Task-returning delegate that CallAsync takes; only a non-null answer is checked.
        Assert.NotNull(await CallAsync<EnumHelperAppService, EnumDto>(s => Task.FromResult(s.GetEnums())));
    }
}
