namespace Jalrinix.SparePartManagement.Products;

/// <summary>
/// Keys of <see cref="Product.ExtraValues"/>.
/// </summary>
public class ProductExtraValues
{
    public const string imageUrlKey = "imageUrl";
}
