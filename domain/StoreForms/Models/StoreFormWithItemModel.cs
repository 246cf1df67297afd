/*
 * Flattened row of one form item together with the form fields it is listed with, as returned by
 * IStoreFormRepository.GetItemListAsync.
 */
using System;

namespace Jalrinix.SparePartManagement.StoreForms.Models;

/// <summary>
/// 出入库单明细及其单据
/// </summary>
public class StoreFormWithItemModel
{
    public Guid FormId { get; set; }
    public string Title { get; set; }
    public string Batch { get; set; }
    public StoreFormType FormType { get; set; }
    public bool IsDraft { get; set; }
    public DateTime OperationTime { get; set; }
    public string OperatorName { get; set; }
    public Guid ItemId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? ProductSkuId { get; set; }
    public Guid RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public DateTime? ProductionDate { get; set; }
    /// <summary>
    /// The item's quantity; whether stock went up or down follows from FormType.
    /// </summary>
    public decimal Num { get; set; }
}
