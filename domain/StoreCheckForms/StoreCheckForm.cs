using System;
using System.Collections.Generic;
using System.Linq;
using Jalrinix.SparePartManagement.StoreCheckJobs;
using Jalrinix.SparePartManagement.StoreChecks;
using Jalrinix.SparePartManagement.StoreRooms;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.StoreCheckForms;

/// <summary>
/// A stock-check form (盘点单) of a room: the products to count, the counted items and who
/// counted them.
/// </summary>
public class StoreCheckForm : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    public virtual string Batch { get; protected set; }

    public virtual string? Title { get; set; }

    public virtual string? Remark { get; set; }

    public virtual StoreCheckFormStatus Status { get; protected set; }

    public virtual Guid? RoomId { get; set; }

    public virtual StoreRoom? Room { get; protected set; }

    public virtual Guid? PlanId { get; set; }

    public virtual StoreCheckPlan? Plan { get; protected set; }

    public virtual Guid? JobId { get; set; }

    public virtual StoreCheckJob? Job { get; protected set; }

    /// <summary>
    /// The user who created or last saved the form.
    /// </summary>
    public virtual Guid? UserId { get; set; }

    public virtual string? UserName { get; set; }

    public virtual DateTime? CheckBegin { get; set; }

    public virtual DateTime? CheckEnd { get; set; }

    /// <summary>
    /// The number of counted items whose new number differs from the number before.
    /// </summary>
    public virtual int AbnormalCount { get; protected set; }

    public virtual ICollection<StoreCheckFormItem> Items { get; protected set; } = new List<StoreCheckFormItem>();

    public virtual ICollection<StoreCheckFormProduct> Products { get; protected set; } =
        new List<StoreCheckFormProduct>();

    public virtual ICollection<StoreCheckFormUser> Users { get; protected set; } = new List<StoreCheckFormUser>();

    protected StoreCheckForm()
    {
    }

    public StoreCheckForm(Guid id, string batch, Guid? roomId, Guid? userId, string? userName, Guid? planId,
        Guid? jobId, StoreCheckFormStatus status, string? remark, string? title, DateTime? checkBegin,
        DateTime? checkEnd, Guid? tenantId = null) : base(id)
    {
        Batch = batch;
        RoomId = roomId;
        UserId = userId;
        UserName = userName;
        PlanId = planId;
        JobId = jobId;
        Status = status;
        Remark = remark;
        Title = title;
        CheckBegin = checkBegin;
        CheckEnd = checkEnd;
        TenantId = tenantId;
    }

    public virtual void SetStatus(StoreCheckFormStatus status)
    {
        Status = status;
    }

    public virtual void SetAbnormalCount(int abnormalCount)
    {
        AbnormalCount = abnormalCount;
    }

    public virtual int GetAbnormalCountFromItems()
    {
        return Items.Count(x => x.NewNum.HasValue && x.NewNum.Value != x.BeforeNum);
    }

    /// <summary>
    /// Adds a product to count (pending until one of its items is counted); a product already on
    /// the form only gets the new sort, and a cancelled one is put back.
    /// </summary>
    public virtual StoreCheckFormProduct AddProduct(Guid productId, int sort)
    {
        var product = Products.FirstOrDefault(x => x.ProductId == productId);
        if (product == null)
        {
            product = new StoreCheckFormProduct(Id, productId, sort);
            Products.Add(product);
        }
        else
        {
            product.Sort = sort;
            if (product.IsCanceled) product.Restore();
        }

        return product;
    }

    /// <summary>
    /// Takes the product and its items off the form.
    /// </summary>
    public virtual void DeleteProduct(Guid productId)
    {
        Products.RemoveAll(x => x.ProductId == productId);
        Items.RemoveAll(x => x.ProductId == productId);
    }

    /// <summary>
    /// Leaves a product out of the count: it stays on the form, no longer pending, and its items
    /// are dropped.
    /// </summary>
    public virtual void CancelProduct(Guid productId)
    {
        foreach (var product in Products.Where(x => x.ProductId == productId)) product.Cancel();
        Items.RemoveAll(x => x.ProductId == productId);
    }

    /// <summary>
    /// Marks the product counted.
    /// </summary>
    public virtual void CheckProduct(Guid productId)
    {
        foreach (var product in Products.Where(x => x.ProductId == productId && !x.IsCanceled))
            product.IsPending = false;
    }
}
