namespace Jalrinix.SparePartManagement.ProductCategories;

/// <summary>
/// 分类类型
/// </summary>
public enum ProductCategoryEnum
{
    /// <summary>财务分类</summary>
    Finance = 0
}
