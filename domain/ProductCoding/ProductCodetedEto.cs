/*
 * Serializable payload of the labels-made event, carrying the tenant, the product id, the
 * product's descriptive text fields and Num.
 */
using System;

namespace Jalrinix.SparePartManagement.ProductCoding;

/// <summary>
/// Distributed event: labels were made for a product.
/// </summary>
[Serializable]
public class ProductCodetedEto
{
    public Guid? TenantId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public string? SpecificationName { get; set; }
    public string? SupplierName { get; set; }
    public string? FactoryName { get; set; }
    public string? Remark { get; set; }
    public string? ProductImages { get; set; }
    public int Num { get; set; }
}
