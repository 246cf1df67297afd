/*
 * Contract for creating and updating product categories; the category type is set only at
 * creation, since update takes no type.
 */
namespace Jalrinix.SparePartManagement.ProductCategories;

public interface IProductCategoryManager
{
    Task<ProductCategory> CreateAsync(string name, string? description, string? fileIds, Guid? parentId,
        string? remark, bool? isMustReturned, ProductCategoryEnum type);

    Task<ProductCategory> UpdateAsync(Guid id, string name, string? description, string? fileIds, Guid? parentId,
        string? remark, bool? isMustReturned);
}
