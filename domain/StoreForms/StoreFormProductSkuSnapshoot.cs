/*
 * Records one change a form item made to a SKU's quantity, written by StoreFormManager.PostAsync
 * both on submit and on cancel.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.StoreForms;

/// <summary>
/// 出入库单对 SKU 库存的变化快照
/// </summary>
public class StoreFormProductSkuSnapshoot : CreationAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductSkuId { get; set; }
    public Guid StoreFormId { get; set; }
    public Guid StoreFormItemId { get; set; }
    public decimal BeforeNum { get; set; }
    public decimal AfterNum { get; set; }
    /// <summary>
    /// The setter discards any value, so DiffValue always equals AfterNum minus BeforeNum; a change
    /// from 5 to 2 gives -3. CancelAsync sums these values per item to find what to reverse.
    /// </summary>
    public decimal DiffValue { get => AfterNum - BeforeNum; private set { } }
    /// <summary>明细库房所属工厂</summary>
    public Guid? FactoryId { get; set; }
    /// <summary>库位</summary>
    public string? ByAreaID { get; set; }
    /// <summary>领用部门</summary>
    public Guid? ByOrgID { get; set; }
    /// <summary>操作人</summary>
    public Guid? ByUser { get; set; }
    public string? UnitTitle { get; set; }
    public string? ProductSkuName { get; set; }

    public StoreFormProductSkuSnapshoot()
    {
    }

    public StoreFormProductSkuSnapshoot(Guid id) : base(id)
    {
    }

    /// <summary>
    /// Lets a caller set the creation time directly.
    /// </summary>
    public void SetCreationTime(DateTime creationTime)
    {
        CreationTime = creationTime;
    }
}
