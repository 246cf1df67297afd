/*
 * Domain service for categories. CreateAsync checks the name and inserts with an immediate save.
 * When the parent changes, UpdateAsync rejects a move under the category itself or under its
 * descendants. It then gives the category a new code under the new parent and rewrites the code
 * prefix of every descendant, and finally saves the edited fields.
 */
using Volo.Abp;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.ProductCategories;

public class ProductCategoryManager(IProductCategoryRepository productCategoryRepository)
    : DomainService, IProductCategoryManager
{
    public virtual async Task<ProductCategory> CreateAsync(string name, string? description, string? fileIds,
        Guid? parentId, string? remark, bool? isMustReturned, ProductCategoryEnum type)
    {
        Check.NotNullOrWhiteSpace(name, nameof(name));
        // TypeCode is always passed as null here, and the tenant comes from the current tenant.
        var category = new ProductCategory(GuidGenerator.Create(), name, description, null, fileIds, parentId,
            remark, isMustReturned, type)
        {
            TenantId = CurrentTenant.Id
        };
        // The repository gives the new category the next code under its parent.
        return await productCategoryRepository.InsertAsync(category, autoSave: true).ConfigureAwait(false);
    }

    /// <summary>
    /// A new parent moves the category with its subtree: their codes are renewed under the new parent.
    /// </summary>
    public virtual async Task<ProductCategory> UpdateAsync(Guid id, string name, string? description,
        string? fileIds, Guid? parentId, string? remark, bool? isMustReturned)
    {
        Check.NotNullOrWhiteSpace(name, nameof(name));
        var category = await productCategoryRepository.GetAsync(id).ConfigureAwait(false);
        if (category.ParentId != parentId)
        {
            var oldCode = category.Code;
            if (parentId.HasValue)
            {
                var parent = await productCategoryRepository.GetAsync(parentId.Value).ConfigureAwait(false);
                // With code 00001 the category cannot go under 00001.00002, since that code starts
                // with "00001."; the trailing dot keeps an unrelated 00010 from matching.
                if (parent.Id == id || parent.Code.StartsWith(oldCode + "."))
                {
                    throw new UserFriendlyException("不能把分类移到它自己或它的下级分类下！");
                }
            }

            category.Code = await productCategoryRepository.GetNextChildCodeAsync(parentId).ConfigureAwait(false);
            // Descendants are found by the old prefix, so the query must use oldCode and not the
            // code just assigned above.
            var descendants = await productCategoryRepository
                .GetListAsync(x => x.Code.StartsWith(oldCode + ".")).ConfigureAwait(false);
            foreach (var child in descendants)
            {
                // Swaps the prefix: with old code 00001 and new code 00003.00002, the child
                // 00001.00004 keeps its tail ".00004" and becomes 00003.00002.00004.
                child.Code = category.Code + child.Code.Substring(oldCode.Length);
            }
            await productCategoryRepository.UpdateManyAsync(descendants).ConfigureAwait(false);
        }

        category.Name = name;
        category.Description = description;
        category.FileIds = fileIds;
        category.ParentId = parentId;
        category.Remark = remark;
        category.IsMustReturned = isMustReturned;
        return await productCategoryRepository.UpdateAsync(category).ConfigureAwait(false);
    }
}
