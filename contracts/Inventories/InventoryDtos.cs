/*
 * Defines the data shapes for inventory records: a creation-audited DTO, a trimmed row for Excel
 * export, a paged filter input, and that input extended with a download token. Each record holds a
 * quantity Num alongside BeforeNum and AfterNum, together with the operation type, batch, operator
 * and time.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.Inventories;

public class InventoryDto : CreationAuditedEntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public Guid? ProductSkuId { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public Guid? StoreFormId { get; set; }
    public InventoryOperateType OperateType { get; set; }
    public decimal Num { get; set; }
    public decimal BeforeNum { get; set; }
    public decimal AfterNum { get; set; }
    public string? Batch { get; set; }
    public bool IsAccounOf { get; set; }
    public Guid? OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public DateTime OperationTime { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// Carries only the exported columns; the product, SKU, room, shelf, form and operator ids of
/// InventoryDto are left out.
/// </summary>
public class InventoryExcelDto
{
    public string? Batch { get; set; }
    public InventoryOperateType OperateType { get; set; }
    public decimal Num { get; set; }
    public decimal BeforeNum { get; set; }
    public decimal AfterNum { get; set; }
    public bool IsAccounOf { get; set; }
    public string? OperatorName { get; set; }
    public DateTime OperationTime { get; set; }
    public string? Remark { get; set; }
}

public class GetInventoriesInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
    public Guid? ProductId { get; set; }
    public InventoryOperateType? OperateType { get; set; }
    /// <summary>
    /// Both bounds are nullable, so either one can be given without the other.
    /// </summary>
    public decimal? NumMin { get; set; }
    public decimal? NumMax { get; set; }
    public string? Batch { get; set; }
    public bool? IsAccounOf { get; set; }
    public string? OperatorName { get; set; }
    public Guid? OperatorId { get; set; }
    /// <summary>
    /// Like the quantity bounds, the time range can be open at either end.
    /// </summary>
    public DateTime? OperationTimeMin { get; set; }
    public DateTime? OperationTimeMax { get; set; }
}

/// <summary>
/// Inherits every filter from GetInventoriesInput, so the export accepts the same criteria as the
/// list; DownloadToken has no initializer and stays null until set.
/// </summary>
public class InventoryExcelDownloadDto : GetInventoriesInput
{
    public string DownloadToken { get; set; }
}
