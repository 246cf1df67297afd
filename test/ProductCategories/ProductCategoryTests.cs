/*
 * Tests the product-category app service and repository: creating, updating, listing, deleting,
 * moving within the tree, Excel export behind a download token, creating a whole path by name, and
 * stock totals over a subtree. Each test makes its categories under a fresh random name and
 * filters on that name, so data left behind by other tests in the shared store does not change the
 * counts. Category codes are hierarchical: a child's code starts with its parent's code followed
 * by ".", and several assertions depend on that.
 */
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.ProductSkus;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreRooms;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Jalrinix.SparePartManagement.ProductCategories;

public class ProductCategoryTests(SparePartManagementTestFixture fixture) : SparePartManagementTestBase(fixture)
{
    /// <summary>
    /// "C" plus 8 hex characters of a new GUID, unique enough to isolate each test's rows through
    /// the name filters.
    /// </summary>
    private static string NewName() => "C" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Every category made here has IsMustReturned true; the list test depends on this when it
    /// filters on that flag.
    /// </summary>
    private Task<ProductCategoryDto> CreateAsync(string name, Guid? parentId = null) =>
        CallAsync<ProductCategoriesAppService, ProductCategoryDto>(s => s.CreateAsync(new ProductCategoryCreateDto
        {
            Name = name, ParentId = parentId, Description = "d " + name, IsMustReturned = true
        }));

    private Task<ProductCategoryDto> GetAsync(Guid id) =>
        CallAsync<ProductCategoriesAppService, ProductCategoryDto>(s => s.GetAsync(id));

    [Fact]
    public async Task Categories_are_created_updated_listed_and_deleted()
    {
        var name = NewName();
        var parent = await CreateAsync(name);
        var child = await CreateAsync(name + "x", parent.Id);
        // A child's code is its parent's code followed by "." and more.
        Assert.StartsWith(parent.Code + ".", child.Code);

        await CallAsync<ProductCategoriesAppService, ProductCategoryDto>(s =>
            s.UpdateAsync(child.Id, new ProductCategoryUpdateDto { Name = name + "y", ParentId = parent.Id, IsMustReturned = false }));
        var updated = await GetAsync(child.Id);
        // The parent is unchanged, so the code stays as it was while the name and flag change.
        Assert.Equal((name + "y", false, child.Code), (updated.Name, updated.IsMustReturned, updated.Code));

        // Both names start with name, so the filter matches both. "Name desc" puts name+"y" first,
        // and MaxResultCount 1 returns only that one while TotalCount still counts 2.
        var list = await CallAsync<ProductCategoriesAppService, PagedResultDto<ProductCategoryDto>>(s =>
            s.GetListAsync(new GetProductCategoriesInput { FilterText = name, Sorting = "Name desc", MaxResultCount = 1 }));
        Assert.Equal(2, list.TotalCount);
        Assert.Equal(child.Id, Assert.Single(list.Items).Id);
        // The child's IsMustReturned was set to false above, so together these filters leave only
        // the parent.
        list = await CallAsync<ProductCategoriesAppService, PagedResultDto<ProductCategoryDto>>(s =>
            s.GetListAsync(new GetProductCategoriesInput { Name = name, IsMustReturned = true }));
        Assert.Equal(parent.Id, Assert.Single(list.Items).Id);

        // The child is deleted first and the parent in a batch after it; the filter should then
        // find nothing.
        await CallAsync<ProductCategoriesAppService>(s => s.DeleteAsync(child.Id));
        await CallAsync<ProductCategoriesAppService>(s => s.DeleteBatchAsync(new DeleteBatchDto { Ids = [parent.Id] }));
        list = await CallAsync<ProductCategoriesAppService, PagedResultDto<ProductCategoryDto>>(s =>
            s.GetListAsync(new GetProductCategoriesInput { FilterText = name }));
        Assert.Equal(0, list.TotalCount);
    }

    [Fact]
    public async Task Moving_a_category_renews_the_codes_of_its_subtree_and_refuses_its_own_subtree()
    {
        var name = NewName();
        var a = await CreateAsync(name + "a");
        var b = await CreateAsync(name + "b");
        var child = await CreateAsync(name + "c", a.Id);
        var grandChild = await CreateAsync(name + "g", child.Id);

        // Moves the child from a to b; the grandchild comes along as part of the child's subtree.
        await CallAsync<ProductCategoriesAppService, ProductCategoryDto>(s =>
            s.UpdateAsync(child.Id, new ProductCategoryUpdateDto { Name = child.Name, ParentId = b.Id }));

        var moved = await GetAsync(child.Id);
        // The moved child's code is rebuilt under b's code, and the grandchild's code is rebuilt
        // under the child's new code.
        Assert.StartsWith(b.Code + ".", moved.Code);
        Assert.StartsWith(moved.Code + ".", (await GetAsync(grandChild.Id)).Code);
        // Putting b under its own grandchild would make a cycle, so the update must fail; any
        // exception type is accepted.
        await Assert.ThrowsAnyAsync<Exception>(() => CallAsync<ProductCategoriesAppService, ProductCategoryDto>(s =>
            s.UpdateAsync(b.Id, new ProductCategoryUpdateDto { Name = b.Name, ParentId = grandChild.Id })));
    }

    [Fact]
    public async Task Excel_export_needs_a_valid_token()
    {
        var name = NewName();
        await CreateAsync(name);
        // The Excel download is allowed only with a token issued by this call.
        var token = await CallAsync<ProductCategoriesAppService, DownloadTokenResultDto>(s => s.GetDownloadTokenAsync());

        var file = await CallAsync<ProductCategoriesAppService, IRemoteStreamContent>(s =>
            s.GetListAsExcelFileAsync(new ProductCategoryExcelDownloadDto { DownloadToken = token.Token, Name = name }));
        // Reads the workbook back as typed rows through MiniExcel; the name filter leaves exactly
        // one row.
        var rows = file.GetStream().Query<ProductCategoryExcelDto>().ToList();
        Assert.Equal(name, Assert.Single(rows).Name);

        // An unknown token is refused with an authorization error rather than an empty file.
        await Assert.ThrowsAsync<AbpAuthorizationException>(() => CallAsync<ProductCategoriesAppService, IRemoteStreamContent>(s =>
            s.GetListAsExcelFileAsync(new ProductCategoryExcelDownloadDto { DownloadToken = "wrong" })));
    }

    [Fact]
    public async Task Create_by_name_makes_the_path_once_and_the_tree_shows_it()
    {
        var name = NewName();
        // The slash-separated path makes three nested categories, name, B and C, and returns the
        // leaf. The same call again must reuse all three and not add new ones.
        var leaf = await CallAsync<ProductCategoriesAppService, ProductCategoryDto>(s => s.CreateByNameAsync($"{name}/B/C"));
        var again = await CallAsync<ProductCategoriesAppService, ProductCategoryDto>(s => s.CreateByNameAsync($"{name}/B/C"));
        Assert.Equal(leaf.Id, again.Id);

        var path = await WithUnitOfWorkAsync(sp => sp.GetRequiredService<IProductCategoryRepository>().GetParentListAsync(leaf.Id));
        // Each code extends its parent's code, so sorting by code puts the path in root-to-leaf
        // order.
        Assert.Equal([name, "B", "C"], path.OrderBy(x => x.Code).Select(x => x.Name).ToList());

        var tree = await CallAsync<ProductCategoriesAppService, ListResultDto<ProductCategoryDto>>(s =>
            s.GetListAllAsync(new GetAllProductCategoriesInput { LoadChildren = true, Recursive = true }));
        // "B" and "C" may also exist from other runs, but the top name is unique, so this root is
        // found exactly once.
        var top = Assert.Single(tree.Items, x => x.Name == name);
        Assert.Equal("C", Assert.Single(Assert.Single(top.Children).Children).Name);

        // Without Recursive, only one level of children is loaded, so B comes back with an empty
        // child list.
        tree = await CallAsync<ProductCategoriesAppService, ListResultDto<ProductCategoryDto>>(s =>
            s.GetListAllAsync(new GetAllProductCategoriesInput { LoadChildren = true, Recursive = false }));
        Assert.Empty(Assert.Single(Assert.Single(tree.Items, x => x.Name == name).Children).Children);
    }

    [Fact]
    public async Task List_with_stock_sums_the_skus_of_the_category_and_its_descendants()
    {
        var name = NewName();
        var parent = await CreateAsync(name);
        var child = await CreateAsync(name + "x", parent.Id);
        // Seeds the stock straight through repositories: one room, and for each category one
        // product with one SKU, 2 in the parent and 3 in the child.
        await WithUnitOfWorkAsync(async sp =>
        {
            var room = await sp.GetRequiredService<IRepository<StoreRoom, Guid>>().InsertAsync(new StoreRoom(Guid.NewGuid(), name, name));
            foreach (var (categoryId, num) in new[] { (parent.Id, 2m), (child.Id, 3m) })
            {
                var product = await sp.GetRequiredService<IRepository<Product, Guid>>().InsertAsync(
                    new Product(Guid.NewGuid()) { Name = name, ProductCode = NewName(), ProductCategoryId = categoryId });
                // A SKU in the room with the three nulls as its remaining constructor values;
                // ChangeNum then sets its quantity.
                var sku = new ProductSku(Guid.NewGuid(), product.Id, room.Id, null, null, null);
                sku.ChangeNum(num);
                await sp.GetRequiredService<IRepository<ProductSku, Guid>>().InsertAsync(sku);
            }
        });

        var result = await CallAsync<ProductCategoriesAppService, PagedResultDto<ProductCategoryWithStockDto>>(s =>
            s.GetListWithStockAsync(new GetListWithStockRequestDto { Name = name }));

        // The child's name starts with name, so the Name filter returns both categories.
        Assert.Equal(2, result.TotalCount);
        var top = result.Items.Single(x => x.Id == parent.Id);
        // The parent's stock includes its descendants: 2 of its own plus 3 from the child gives 5.
        // It has exactly one child.
        Assert.Equal((5m, 1), (top.CurrentStock, top.ChildCount));
        Assert.Equal(3m, result.Items.Single(x => x.Id == child.Id).CurrentStock);
    }
}
