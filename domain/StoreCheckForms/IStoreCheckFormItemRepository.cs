using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.StoreCheckForms;

public interface IStoreCheckFormItemRepository : IRepository<StoreCheckFormItem, Guid>
{
    /// <summary>
    /// <paramref name="isChecked"/>: counted (NewNum set) or not; <paramref name="filterText"/>
    /// matches the product's name, specification or code.
    /// </summary>
    Task<long> GetCountAsync(Guid formId, string? filterText = null, bool? isChecked = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The items with their product, room and location.
    /// </summary>
    Task<List<StoreCheckFormItem>> GetListAsync(Guid formId, string? filterText = null, bool? isChecked = null,
        string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default);
}
