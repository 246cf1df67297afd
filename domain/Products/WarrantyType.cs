namespace Jalrinix.SparePartManagement.Products;

/// <summary>
/// 保质期单位
/// </summary>
public enum WarrantyType
{
    天 = 0,
    月 = 1,
    年 = 2
}
