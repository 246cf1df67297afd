/*
 * Links a shelf to one product category it may hold, keyed by the pair rather than by an id.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.StoreRoomAreas;

/// <summary>
/// A product category that a location may hold.
/// </summary>
public class StoreRoomAreaProductCategory : Entity
{
    public virtual Guid StoreRoomAreaId { get; protected set; }

    public virtual Guid ProductCategoryId { get; protected set; }

    protected StoreRoomAreaProductCategory()
    {
    }

    public StoreRoomAreaProductCategory(Guid storeRoomAreaId, Guid productCategoryId)
    {
        StoreRoomAreaId = storeRoomAreaId;
        ProductCategoryId = productCategoryId;
    }

    /// <summary>
    /// Composite key. StoreRoomArea.AddProductCategory skips a category the shelf already has.
    /// </summary>
    public override object[] GetKeys() => [StoreRoomAreaId, ProductCategoryId];
}
