/*
 * Provides read-only stock lookups by product: a single product's stock record through the
 * repository's product-id search, or every record whose ProductId is in the requested list, mapped
 * to DTOs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.ProductStocks.Dtos;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.ProductStocks;

[Authorize]
public class ProductStockAppService : SparePartManagementAppService, IProductStockAppService
{
    private readonly IProductStockRepository _productStockRepository;
    public ProductStockAppService(IProductStockRepository productStockRepository)
    {
        _productStockRepository = productStockRepository;
    }

    public async Task<ProductStockDto> GetByProductIdAsync(Guid productId)
    {
        var entity = await _productStockRepository.FindByProductIdAsync(productId).ConfigureAwait(false);

        return ObjectMapper.Map<ProductStock, ProductStockDto>(entity);
    }

    public async Task<ListResultDto<ProductStockDto>> GetListAsync(ProductStockRequestInput input)
    {
        // Builds the filter from input.ProductIds, so ids with no stock record are simply missing
        // from the result, and an empty id list gives an empty result.
        var stocks = await _productStockRepository.GetListAsync(x => input.ProductIds.Contains(x.ProductId)).ConfigureAwait(false);

        return new ListResultDto<ProductStockDto>(ObjectMapper.Map<List<ProductStock>, List<ProductStockDto>>(stocks));
    }
}
