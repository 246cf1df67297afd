/*
 * Records a form item's change to a product's total stock, alongside the SKU snapshot written in
 * the same PostAsync call.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.StoreForms;

/// <summary>
/// 出入库单对产品总库存的变化快照
/// </summary>
public class StoreFormProductSnapshoot : CreationAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid ProductId { get; set; }
    public Guid StoreFormId { get; set; }
    public Guid StoreFormItemId { get; set; }
    public decimal BeforeNum { get; set; }
    public decimal AfterNum { get; set; }
    /// <summary>
    /// Always AfterNum minus BeforeNum, because assigned values are dropped.
    /// </summary>
    public decimal DiffValue { get => AfterNum - BeforeNum; private set { } }
    /// <summary>
    /// The category name is taken at posting time.
    /// </summary>
    public Guid? ProductCategoryId { get; set; }
    public string? ProductCategoryName { get; set; }

    public StoreFormProductSnapshoot()
    {
    }

    public StoreFormProductSnapshoot(Guid id) : base(id)
    {
    }
}
