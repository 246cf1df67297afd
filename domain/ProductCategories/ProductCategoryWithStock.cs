namespace Jalrinix.SparePartManagement.ProductCategories;

/// <summary>
/// A category with the stock of its SKUs (its descendants' included) and its number of children.
/// </summary>
public class ProductCategoryWithStock
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public Guid? ParentId { get; set; }
    public bool? IsMustReturned { get; set; }
    public decimal CurrentStock { get; set; }
    public int ChildCount { get; set; }
}
