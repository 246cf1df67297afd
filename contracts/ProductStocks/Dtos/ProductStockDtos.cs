/*
 * Defines a stock total per product and a request whose product-id list starts empty rather than
 * null.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.ProductStocks.Dtos;

public class ProductStockDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public decimal TotalQuantity { get; set; }
}

public class ProductStockRequestInput
{
    public List<Guid> ProductIds { get; set; } = new();
}
