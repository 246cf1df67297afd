using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.Inventories;

public interface IInventoryManager : IDomainService
{
    /// <summary>
    /// Writes (inserts) the ledger line of one stock movement of a SKU: <paramref name="num"/> is
    /// the signed change of its stock (positive = in, negative = out), <paramref name="beforeNum"/>
    /// the stock before it. The operator is the current user unless given; the time is now.
    /// </summary>
    Task<Inventory> CreateAsync(Guid productId, Guid? productSkuId, Guid? roomId, Guid? shelfId,
        decimal beforeNum, decimal num, Guid? storeFormId, string? batch, bool isAccounOf = true,
        string? remark = null, Guid? operatorId = null, string? operatorName = null);
}
