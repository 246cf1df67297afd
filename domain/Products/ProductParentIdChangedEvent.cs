using System;

namespace Jalrinix.SparePartManagement.Products;

/// <summary>
/// Local event: the children of the product <see cref="ParentId"/> changed.
/// </summary>
public class ProductParentIdChangedEvent
{
    public Guid ParentId { get; set; }
}
