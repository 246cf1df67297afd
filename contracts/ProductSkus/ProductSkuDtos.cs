/*
 * Defines SKU shapes: an audited DTO with optional product, room and area navigations, and a
 * lighter copy without audit or date fields. It also has a shared filter, list and download
 * inputs, an Excel row, and two lookup inputs. ProductSkuDto sets its own expiry flags from
 * ExpiredTime, given two reference times.
 */
using System;
using System.Collections.Generic;
using Jalrinix.SparePartManagement.Products.Dtos;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Jalrinix.SparePartManagement.StoreRooms;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.ProductSkus;

public class ProductSkuDto : AuditedEntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public ProductDto? Product { get; set; }
    public Guid RoomId { get; set; }
    public StoreRoomDto? Room { get; set; }
    public Guid? ShelfId { get; set; }
    public StoreRoomAreaDto? RoomArea { get; set; }
    public decimal Num { get; set; }
    public string? AssetCodes { get; set; }
    public DateTime? ProductionDate { get; set; }
    public DateTime? ExpiredTime { get; set; }
    public bool IsExpired { get; set; }
    public bool IsCloseExpired { get; set; }

    /// <summary>
    /// Expired when the expiry is reached; close to expiry when it falls before <paramref name="closeTime"/>.
    /// </summary>
    public void SetExpired(DateTime closeTime, DateTime now)
    {
        // Expiry counts as reached at the exact instant too (<=), and a SKU without ExpiredTime is
        // never expired. Example: ExpiredTime 10:00 with now 10:00 gives IsExpired true.
        IsExpired = ExpiredTime.HasValue && ExpiredTime.Value <= now;
        // The !IsExpired check keeps the two flags exclusive. With now 10:00 and closeTime 12:00,
        // an expiry of 11:00 sets only IsCloseExpired, 09:00 sets only IsExpired, and 13:00 sets
        // neither. If closeTime is not later than now, IsCloseExpired can never be true.
        IsCloseExpired = !IsExpired && ExpiredTime.HasValue && ExpiredTime.Value <= closeTime;
    }
}

/// <summary>
/// Has Id but none of the audit fields, dates, asset codes or expiry flags that ProductSkuDto
/// carries.
/// </summary>
public class ProductSkuWithoutProductDateDto
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public ProductDto? Product { get; set; }
    public Guid RoomId { get; set; }
    public StoreRoomDto? Room { get; set; }
    public Guid? ShelfId { get; set; }
    public StoreRoomAreaDto? RoomArea { get; set; }
    public decimal Num { get; set; }
}

/// <summary>
/// Shared by the list input and the download input, so both accept the same product, date, location
/// and quantity ranges.
/// </summary>
public class ProductSkuFilterDto : PagedAndSortedResultRequestDto
{
    public Guid? ProductId { get; set; }
    public DateTime? ProductionDateMin { get; set; }
    public DateTime? ProductionDateMax { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public decimal? NumMin { get; set; }
    public decimal? NumMax { get; set; }
}

public class GetProductSkusInput : ProductSkuFilterDto
{
    /// <summary>
    /// Leaves out SKUs with no stock.
    /// </summary>
    public bool? IgnoreEmpty { get; set; }
}

/// <summary>
/// Derives from ProductSkuFilterDto, not GetProductSkusInput, so the IgnoreEmpty option is not part
/// of the download input.
/// </summary>
public class ProductSkuExcelDownloadDto : ProductSkuFilterDto
{
    public string DownloadToken { get; set; }
}

/// <summary>
/// A row of the SKU export.
/// </summary>
public class ProductSkuExcelDto
{
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public string? ProductSpecification { get; set; }
    public string? RoomName { get; set; }
    public string? RoomAreaCode { get; set; }
    public decimal Num { get; set; }
    public DateTime? ProductionDate { get; set; }
    public DateTime? ExpiredTime { get; set; }
    public string? AssetCodes { get; set; }
}

public class GetProductSkuByAssetCodeDto
{
    /// <summary>
    /// Initialized empty, so the list is never null on a new instance.
    /// </summary>
    public List<string> AssetCodes { get; set; } = new();
}

public class GetProductSkusWithoutPageInput
{
    public Guid ProductId { get; set; }
}
