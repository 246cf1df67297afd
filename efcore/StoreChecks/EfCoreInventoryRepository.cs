/*
 * Queries inventory records that carry a product, an operate type, a quantity, a batch, an
 * operator and a time. GetCountAsync and GetListAsync share ApplyFilter, so a total and its pages
 * agree. The list then sorts, newest OperationTime first unless a sorting string is given, and
 * pages. Every criterion is optional, and the defaults leave the query unfiltered and unpaged.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Jalrinix.SparePartManagement.Inventories;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePartManagement.StoreChecks;

public class EfCoreInventoryRepository : EfCoreRepository<SparePartManagementDbContext, Inventory, Guid>,
    IInventoryRepository
{
    public EfCoreInventoryRepository(IDbContextProvider<SparePartManagementDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public virtual async Task<long> GetCountAsync(string? filterText = null, Guid? productId = null,
        InventoryOperateType? operateType = null, decimal? numMin = null, decimal? numMax = null,
        string? batch = null, bool? isAccounOf = null, string? operatorName = null, Guid? operatorId = null,
        DateTime? operationTimeMin = null, DateTime? operationTimeMax = null,
        CancellationToken cancellationToken = default)
    {
        // Pass the same criteria as the matching GetListAsync call so that the count describes its
        // pages.
        return await ApplyFilter(await GetQueryableAsync(), filterText, productId, operateType, numMin, numMax,
                batch, isAccounOf, operatorName, operatorId, operationTimeMin, operationTimeMax)
            .LongCountAsync(cancellationToken);
    }

    /// <summary>
    /// maxResultCount defaults to int.MaxValue and skipCount to 0, so a call without paging
    /// arguments loads every matching row.
    /// </summary>
    public virtual async Task<List<Inventory>> GetListAsync(string? filterText = null, Guid? productId = null,
        InventoryOperateType? operateType = null, decimal? numMin = null, decimal? numMax = null,
        string? batch = null, bool? isAccounOf = null, string? operatorName = null, Guid? operatorId = null,
        DateTime? operationTimeMin = null, DateTime? operationTimeMax = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        var query = ApplyFilter(await GetQueryableAsync(), filterText, productId, operateType, numMin, numMax,
            batch, isAccounOf, operatorName, operatorId, operationTimeMin, operationTimeMax);
        // Both branches go through Dynamic LINQ. The default is the string "OperationTime desc",
        // and a caller's text such as "Num asc, OperationTime desc" must use Inventory member
        // names, or parsing fails.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting)
            ? nameof(Inventory.OperationTime) + " desc"
            : sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
    }

    protected virtual IQueryable<Inventory> ApplyFilter(IQueryable<Inventory> query, string? filterText,
        Guid? productId, InventoryOperateType? operateType, decimal? numMin, decimal? numMax, string? batch,
        bool? isAccounOf, string? operatorName, Guid? operatorId, DateTime? operationTimeMin,
        DateTime? operationTimeMax)
    {
        // filterText is a substring search across Batch, OperatorName and Remark that skips null
        // columns, and a row passes if any one of the three matches. Blank text and null arguments
        // add no condition. batch must match exactly, while operatorName is a substring match. The
        // Num and OperationTime bounds are inclusive, so numMin 5 with numMax 5 selects only rows
        // with Num 5.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), x =>
                (x.Batch != null && x.Batch.Contains(filterText!)) ||
                (x.OperatorName != null && x.OperatorName.Contains(filterText!)) ||
                (x.Remark != null && x.Remark.Contains(filterText!)))
            .WhereIf(productId.HasValue, x => x.ProductId == productId)
            .WhereIf(operateType.HasValue, x => x.OperateType == operateType)
            .WhereIf(numMin.HasValue, x => x.Num >= numMin!.Value)
            .WhereIf(numMax.HasValue, x => x.Num <= numMax!.Value)
            .WhereIf(!string.IsNullOrWhiteSpace(batch), x => x.Batch == batch)
            .WhereIf(isAccounOf.HasValue, x => x.IsAccounOf == isAccounOf)
            .WhereIf(!string.IsNullOrWhiteSpace(operatorName), x => x.OperatorName != null &&
                                                                    x.OperatorName.Contains(operatorName!))
            .WhereIf(operatorId.HasValue, x => x.OperatorId == operatorId)
            .WhereIf(operationTimeMin.HasValue, x => x.OperationTime >= operationTimeMin!.Value)
            .WhereIf(operationTimeMax.HasValue, x => x.OperationTime <= operationTimeMax!.Value);
    }
}
