/*
 * Query contract for forms beyond the generic repository: filtered form search, forms that touch
 * one product together with that product's stock snapshot, the latest submitted form, and
 * item-level rows with per-location stock. Most queries come as a count and a list that take the
 * same filters. A caller passes the same values to both to get a total and one page.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.StoreForms.Models;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.StoreForms;

public interface IStoreFormRepository : IRepository<StoreForm, Guid>
{
    /// <summary>
    /// formTypes accepts several form types in one call, and isInvalid is optional.
    /// </summary>
    Task<long> GetCountAsync(string filterText, string batch, Guid? requestFormId, IEnumerable<StoreFormType> formTypes,
        Guid? operatorId, DateTime? operationTimeMin, DateTime? operationTimeMax, Guid? roomId, Guid? organizationUnitId,
        bool? isReturned, bool? isNeedReturn, bool? isReturnedMaterial, Guid? creatorId, string assetCodes, Guid? deviceId,
        bool? isInvalid = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// With the defaults of maxResultCount int.MaxValue and skipCount 0, the whole result is
    /// requested from the first row. loadDetails defaults to false.
    /// </summary>
    Task<List<StoreForm>> GetListAsync(string filterText, string batch, Guid? requestFormId, IEnumerable<StoreFormType> formTypes,
        Guid? operatorId, DateTime? operationTimeMin, DateTime? operationTimeMax, Guid? roomId, Guid? organizationUnitId,
        bool? isReturned, bool? isNeedReturn, bool? isReturnedMaterial, Guid? creatorId, string assetCodes, Guid? deviceId,
        bool? isInvalid = null, string sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0, bool loadDetails = false,
        CancellationToken cancellationToken = default);

    Task<long> GetCountByProductAsync(Guid productId, DateTime? begin, DateTime? end, Guid? roomId = null, bool loadDetails = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Each row pairs a form with its snapshot of the given product's total stock.
    /// </summary>
    Task<List<StoreFormWithProductSnapshoot>> GetListByProductAsync(Guid productId, DateTime? begin, DateTime? end, Guid? roomId = null,
        bool loadDetails = false, string sorting = null, int skipCount = 0, int maxResultCount = int.MaxValue,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 最近一张已提交且未作废的单据
    /// </summary>
    Task<StoreForm> GetLastOrNullAsync(CancellationToken cancellationToken = default);

    Task<long> GetItemCountAsync(Guid? productId, Guid? roomId, Guid? roomAreaId, DateTime? begin, DateTime? end,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns two lists in one call: stock per product and location, and the matching item rows
    /// with their form data.
    /// </summary>
    Task<(List<ProductStoreData>, List<StoreFormWithItemModel>)> GetItemListAsync(Guid? productId, Guid? roomId, Guid? roomAreaId,
        DateTime? begin, DateTime? end, string sorting = null, int skipCount = 0, int maxResultCount = int.MaxValue,
        CancellationToken cancellationToken = default);
}
