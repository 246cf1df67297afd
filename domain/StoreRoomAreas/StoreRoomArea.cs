using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.StoreRoomAreas;

/// <summary>
/// A location (库位 / shelf) of a store room.
/// </summary>
public class StoreRoomArea : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual Guid RoomId { get; set; }

    public virtual string Code { get; set; }

    public virtual string? No { get; set; }

    public virtual string? Name { get; set; }

    public virtual string? AreaName { get; set; }

    /// <summary>
    /// The room and location names joined, as shown to users.
    /// </summary>
    public virtual string? FullName { get; set; }

    /// <summary>
    /// The product categories this location may hold; empty means any.
    /// </summary>
    public virtual ICollection<StoreRoomAreaProductCategory> ProductCategories { get; protected set; } =
        new List<StoreRoomAreaProductCategory>();

    protected StoreRoomArea()
    {
    }

    public StoreRoomArea(Guid id, Guid roomId, string code, string? name, string? fullName = null,
        Guid? tenantId = null) : base(id)
    {
        RoomId = roomId;
        Code = code;
        No = code;
        Name = name;
        AreaName = name;
        FullName = fullName;
        TenantId = tenantId;
    }

    public virtual void AddProductCategory(Guid productCategoryId)
    {
        if (ProductCategories.Any(x => x.ProductCategoryId == productCategoryId)) return;
        ProductCategories.Add(new StoreRoomAreaProductCategory(Id, productCategoryId));
    }

    public virtual bool IsCategoryAllowed(Guid productCategoryId)
    {
        return ProductCategories.Count == 0 || ProductCategories.Any(x => x.ProductCategoryId == productCategoryId);
    }
}
