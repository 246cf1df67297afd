/*
 * Contract for numbering, posting and cancelling forms, implemented by StoreFormManager.
 */
using System;
using System.Threading.Tasks;

namespace Jalrinix.SparePartManagement.StoreForms;

public interface IStoreFormManager
{
    /// <summary>
    /// Returns the next batch number for forms created today.
    /// </summary>
    Task<string> NextBatchAsync();

    /// <summary>
    /// 提交单据：按明细过账库存（SKU、产品库存、库房库存），写快照和库存记录
    /// </summary>
    Task<StoreForm> CreateAsync(StoreForm form, bool syncSkuOutRoom);

    /// <summary>
    /// 作废单据并冲回其库存
    /// </summary>
    Task CancelAsync(Guid id, Guid userId);
}
