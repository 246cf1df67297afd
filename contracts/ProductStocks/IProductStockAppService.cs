/*
 * Declares reads of product stock totals, either for one product id or as a list for the product
 * ids in the request.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.ProductStocks.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.ProductStocks;

public interface IProductStockAppService : IApplicationService
{
    Task<ProductStockDto> GetByProductIdAsync(Guid productId);
    Task<ListResultDto<ProductStockDto>> GetListAsync(ProductStockRequestInput input);
}
