using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.StoreRoomAreas;

public interface IStoreRoomAreaManager : IDomainService
{
    /// <summary>
    /// Refuses a product category that the location does not allow.
    /// </summary>
    Task CheckCategoryAsync(Guid shelfId, Guid productCategoryId);

    /// <summary>
    /// True when no stock is kept at the location.
    /// </summary>
    Task<bool> IsEmptyAsync(Guid storeRoomAreaId);
}
