using System;
using Jalrinix.SparePartManagement.Products;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.StoreCheckForms;

/// <summary>
/// A product to count on a check form.
/// </summary>
public class StoreCheckFormProduct : Entity
{
    public virtual Guid FormId { get; protected set; }

    public virtual Guid ProductId { get; protected set; }

    public virtual Product? Product { get; protected set; }

    public virtual int Sort { get; set; }

    /// <summary>
    /// True until one of the product's items is counted.
    /// </summary>
    public virtual bool IsPending { get; set; } = true;

    /// <summary>
    /// Left out of the count (finished without counting).
    /// </summary>
    public virtual bool IsCanceled { get; protected set; }

    protected StoreCheckFormProduct()
    {
    }

    public StoreCheckFormProduct(Guid formId, Guid productId, int sort)
    {
        FormId = formId;
        ProductId = productId;
        Sort = sort;
    }

    public virtual void Cancel()
    {
        IsCanceled = true;
        IsPending = false;
    }

    public virtual void Restore()
    {
        IsCanceled = false;
        IsPending = true;
    }

    public override object[] GetKeys() => [FormId, ProductId];
}
