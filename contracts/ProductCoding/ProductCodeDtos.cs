/*
 * Defines the shapes for product codes. A ProductCodeDto holds a CodeCount and its
 * ProductCodeItemDto entries, each linked back by ProductCodeId. The request DTOs ask for Count
 * codes per product, singly or as a batch list, page codes by product, or look up a product by one
 * code.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.ProductCoding;

public class ProductCodeDto : CreationAuditedEntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public int CodeCount { get; set; }
    public List<ProductCodeItemDto> Items { get; set; } = new();
}

public class ProductCodeItemDto : CreationAuditedEntityDto<Guid>
{
    public Guid ProductCodeId { get; set; }
    public string Code { get; set; }
}

public class ProductCodingDto
{
    public Guid ProductId { get; set; }
    public int Count { get; set; }
}

public class ProductCodingBatchDto
{
    public List<ProductCodingDto> Items { get; set; } = new();
}

public class GetProductCodeRequestDto : PagedResultRequestDto
{
    public Guid ProductId { get; set; }
}

public class GetProductByCodeInput
{
    public string Code { get; set; }
}
