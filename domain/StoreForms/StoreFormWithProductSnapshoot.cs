/*
 * Pairs a form with its snapshot of one product's total stock for per-product history queries.
 */
namespace Jalrinix.SparePartManagement.StoreForms;

/// <summary>
/// 出入库单及其对某产品总库存的快照
/// </summary>
public class StoreFormWithProductSnapshoot
{
    public StoreForm Form { get; set; }
    public StoreFormProductSnapshoot ProductSnapshoot { get; set; }
}
