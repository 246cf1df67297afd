using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.StoreCheckForms;

public interface IStoreCheckFormRepository : IRepository<StoreCheckForm, Guid>
{
    /// <summary>
    /// <paramref name="ids"/> null = no id filter; an empty list matches nothing.
    /// </summary>
    Task<long> GetCountAsync(string? filterText = null, Guid? roomId = null, Guid? planId = null,
        Guid? jobId = null, Guid? userId = null, string? userName = null, StoreCheckFormStatus? status = null,
        List<Guid>? ids = null, CancellationToken cancellationToken = default);

    Task<List<StoreCheckForm>> GetListAsync(string? filterText = null, Guid? roomId = null, Guid? planId = null,
        Guid? jobId = null, Guid? userId = null, string? userName = null, StoreCheckFormStatus? status = null,
        List<Guid>? ids = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        bool includeDetails = false, CancellationToken cancellationToken = default);

    Task<StoreCheckForm?> FindByBatch(string batch, CancellationToken cancellationToken = default);

    /// <summary>
    /// Products of the form that are no longer pending (<paramref name="isChecked"/>: counted or
    /// left out) or still pending. <paramref name="productIds"/> null = any product; an
    /// empty list matches nothing. <paramref name="searchText"/> matches the product's name,
    /// specification or code.
    /// </summary>
    Task<int> GetProductsCountAsync(Guid formId, bool isChecked, List<Guid>? productIds = null,
        string? searchText = null, CancellationToken cancellationToken = default);

    Task<List<StoreCheckFormProduct>> GetProductsAsync(Guid formId, bool isChecked, int maxResultCount,
        int skipCount = 0, List<Guid>? productIds = null, string? searchText = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The ids of the form's products that were left out of the count.
    /// </summary>
    Task<List<Guid>> GetCanceledProductIdsAsync(Guid formId, CancellationToken cancellationToken = default);
}
