/*
 * Keeps product categories as a tree linked by ParentId and by dotted codes, in which a
 * descendant's code begins with its ancestor's code and a dot. InsertAsync fills a missing code
 * from GetNextChildCodeAsync, which numbers after both saved and pending siblings.
 * GetListWithStockAsync uses the code prefix to total stock over a category and its descendants.
 * GetParentListAsync climbs ParentId links to give the path from the top down, and the count
 * methods share ApplyFilter with their lists so totals match pages.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.Products;
using Jalrinix.SparePartManagement.ProductSkus;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.ProductCategories;

public class EfCoreProductCategoryRepository
    : EfCoreRepository<SparePartManagementDbContext, ProductCategory, Guid>, IProductCategoryRepository
{
    public EfCoreProductCategoryRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// A category inserted without a code (created by name) gets the next code under its parent.
    /// </summary>
    public override async Task<ProductCategory> InsertAsync(ProductCategory entity, bool autoSave = false,
        CancellationToken cancellationToken = default)
    {
        // Only a null or empty code is replaced, so a code the caller supplied is stored as given.
        // The code is set before base.InsertAsync so it is part of the inserted row.
        if (string.IsNullOrEmpty(entity.Code))
        {
            entity.Code = await GetNextChildCodeAsync(entity.ParentId, cancellationToken);
        }

        return await base.InsertAsync(entity, autoSave, cancellationToken);
    }

    public virtual async Task<long> GetCountAsync(string? filterText = null, string? name = null,
        string? description = null, bool? isMustReturned = null, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, description, isMustReturned);
        // Same filters as GetListAsync, so the total matches its pages.
        return await query.LongCountAsync(cancellationToken);
    }

    public virtual async Task<List<ProductCategory>> GetListAsync(string? filterText = null, string? name = null,
        string? description = null, bool? isMustReturned = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, description, isMustReturned);
        // Code is the default order; a given sort string is parsed by Dynamic LINQ against
        // ProductCategory members.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(ProductCategory.Code) : sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    public virtual async Task<List<ProductCategory>> GetChildrenAsync(Guid parentId,
        CancellationToken cancellationToken = default)
    {
        // Returns direct children only, ordered by code.
        return await (await GetQueryableAsync()).Where(x => x.ParentId == parentId).OrderBy(x => x.Code)
            .ToListAsync(cancellationToken);
    }

    public virtual async Task<List<ProductCategory>> GetParentListAsync(Guid id,
        CancellationToken cancellationToken = default)
    {
        var result = new List<ProductCategory>();
        Guid? currentId = id;
        // The All check stops the walk when an id comes back, so a ParentId cycle ends instead of
        // looping. A missing category or a null ParentId also ends it.
        while (currentId.HasValue && result.All(x => x.Id != currentId))
        {
            // Runs one query per level, without details.
            var category = await FindAsync(currentId.Value, false, cancellationToken);
            if (category == null) break;
            // Inserting at the front puts the topmost ancestor first: for C under B under A the
            // result is [A, B, C], with the requested category last.
            result.Insert(0, category);
            currentId = category.ParentId;
        }

        return result;
    }

    public virtual async Task<ProductCategory?> FindByNameAsync(string name, Guid? parentId,
        CancellationToken cancellationToken = default)
    {
        // A null parentId becomes an IS NULL test in SQL, so the name is looked up among top-level
        // categories. Names are matched only within one parent.
        return await (await GetQueryableAsync())
            .FirstOrDefaultAsync(x => x.Name == name && x.ParentId == parentId, cancellationToken);
    }

    public virtual async Task<string> GetNextChildCodeAsync(Guid? parentId,
        CancellationToken cancellationToken = default)
    {
        // Categories inserted in this unit of work but not saved yet count too.
        var dbSet = await GetDbSetAsync();
        // The parent is looked for among pending entities first, then in the database past global
        // query filters. FirstAsync throws when the id is found in neither place. A null parentId
        // gives a null parent code, for a top-level category.
        var parentCode = parentId.HasValue
            ? (dbSet.Local.FirstOrDefault(x => x.Id == parentId.Value) ??
               await dbSet.IgnoreQueryFilters().FirstAsync(x => x.Id == parentId.Value, cancellationToken)).Code
            : null;
        // Query filters are ignored here too, so codes of rows those filters hide, such as
        // soft-deleted ones, still count and are not handed out again.
        var codes = await dbSet.IgnoreQueryFilters().Where(x => x.ParentId == parentId).Select(x => x.Code)
            .ToListAsync(cancellationToken);
        // A pending entity that is also found in the database adds a duplicate code, which does
        // not change the maximum.
        codes.AddRange(dbSet.Local.Where(x => x.ParentId == parentId).Select(x => x.Code));
        // Each code's last dot-separated segment is read as a number. A segment that does not
        // parse counts as 0, and having no siblings gives 0. Example: siblings "01.03" and "01.07"
        // give 7, so CreateCode gets parent code "01" and number 8.
        var last = codes.Where(x => !string.IsNullOrEmpty(x))
            .Select(x => int.TryParse(x.Split('.').Last(), out var n) ? n : 0).DefaultIfEmpty(0).Max();
        return ProductCategory.CreateCode(parentCode, last + 1);
    }

    public virtual async Task<long> GetWithStockCountAsync(string? name = null, string? description = null,
        bool? isMustReturned = null, CancellationToken cancellationToken = default)
    {
        // No free-text filter applies here. It takes the same arguments as GetListWithStockAsync,
        // so this count matches that method's pages.
        var query = ApplyFilter(await GetQueryableAsync(), null, name, description, isMustReturned);
        return await query.LongCountAsync(cancellationToken);
    }

    /// <summary>
    /// The stock of a category is the sum of the SKUs of the products in it or in its descendants.
    /// </summary>
    public virtual async Task<List<ProductCategoryWithStock>> GetListWithStockAsync(string? name = null,
        string? description = null, bool? isMustReturned = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var dbContext = await GetDbContextAsync();
        // This unfiltered queryable also feeds the subqueries below, so descendants and children
        // are found even when the filter would exclude them.
        var categories = await GetQueryableAsync();
        // Built as one query with correlated subqueries per category. CurrentStock sums Num over
        // SKUs whose product sits in the category, or in any category whose code begins with its
        // code plus a dot; the dot keeps code "1" from picking up "10". The cast to decimal? makes
        // an empty sum null, which becomes 0, and ChildCount counts direct children only.
        var query = from c in ApplyFilter(categories, null, name, description, isMustReturned)
            select new ProductCategoryWithStock
            {
                Id = c.Id,
                Name = c.Name,
                Description = c.Description,
                ParentId = c.ParentId,
                IsMustReturned = c.IsMustReturned,
                CurrentStock = (from s in dbContext.Set<ProductSku>()
                    join p in dbContext.Set<Product>() on s.ProductId equals p.Id
                    join pc in categories on p.ProductCategoryId equals pc.Id
                    where pc.Id == c.Id || pc.Code.StartsWith(c.Code + ".")
                    select (decimal?)s.Num).Sum() ?? 0,
                ChildCount = categories.Count(x => x.ParentId == c.Id)
            };
        // Sort names refer to ProductCategoryWithStock members, e.g. "CurrentStock desc",
        // including the computed ones.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(ProductCategoryWithStock.Name) : sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    protected virtual IQueryable<ProductCategory> ApplyFilter(IQueryable<ProductCategory> query, string? filterText,
        string? name, string? description, bool? isMustReturned)
    {
        // Description and Remark are null-checked before Contains, and filterText matches any of
        // the three columns. isMustReturned is compared only when given.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText),
                e => e.Name.Contains(filterText!) || (e.Description != null && e.Description.Contains(filterText!)) ||
                     (e.Remark != null && e.Remark.Contains(filterText!)))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name.Contains(name!))
            .WhereIf(!string.IsNullOrWhiteSpace(description), e => e.Description != null && e.Description.Contains(description!))
            .WhereIf(isMustReturned.HasValue, e => e.IsMustReturned == isMustReturned);
    }
}
