/*
 * Declares product coding calls. Codes can be generated for one product or, in a batch, for
 * several. A product's codes can be read back in a ProductCodeDto, and a product can be found by
 * one code.
 */
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.Products.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.ProductCoding;

public interface IProductCodeAppService : IApplicationService
{
    Task<ProductCodeDto> CodingAsync(ProductCodingDto input);
    Task CodingBatchAsync(ProductCodingBatchDto input);
    Task<ProductCodeDto> GetListAsync(GetProductCodeRequestDto input);
    Task<ProductDto> GetProductByCodeAsync(GetProductByCodeInput input);
}
