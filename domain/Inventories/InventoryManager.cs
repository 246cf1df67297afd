/*
 * Records one inventory ledger entry per call. CreateAsync turns a signed quantity change into an
 * InStore or OutStore movement of its absolute size and keeps the before and after balances. It
 * takes the operator from the current user when none is given, then inserts the entry.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;
using Volo.Abp.Users;

namespace Jalrinix.SparePartManagement.Inventories;

public class InventoryManager(IInventoryRepository inventoryRepository, ICurrentUser currentUser)
    : DomainService, IInventoryManager
{
    public virtual async Task<Inventory> CreateAsync(Guid productId, Guid? productSkuId, Guid? roomId,
        Guid? shelfId, decimal beforeNum, decimal num, Guid? storeFormId, string? batch, bool isAccounOf = true,
        string? remark = null, Guid? operatorId = null, string? operatorName = null)
    {
        // A negative num is OutStore: beforeNum 10 and num -3 give an OutStore of 3 with an after
        // balance of 7, and zero counts as InStore; the name falls back to Name, then UserName.
        var inventory = new Inventory(GuidGenerator.Create(), productId, productSkuId, roomId, shelfId, storeFormId,
            num < 0 ? InventoryOperateType.OutStore : InventoryOperateType.InStore, Math.Abs(num), beforeNum,
            beforeNum + num, batch, isAccounOf, operatorId ?? currentUser.Id,
            operatorName ?? currentUser.Name ?? currentUser.UserName, Clock.Now, remark, CurrentTenant.Id);
        return await inventoryRepository.InsertAsync(inventory).ConfigureAwait(false);
    }
}
