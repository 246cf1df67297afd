/*
 * Declares the application-service contract for direct scrap records. Records are created or
 * updated from one DTO and read by id or by a return order id. Scrap records and their items are
 * paged separately, and the item page can also be exported as a string.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.DirectScraps;

public interface IDirectScrapAppService : IApplicationService
{
    Task Create(DirectScrapsCreateOrUpdateDto dto);
    Task<DirectScrapsDto> GetById(Guid id);
    Task<PagedResultDto<DirectScrapsCreateItemEntityDto>> GetItemPage(DirectScrapPageRequest req);
    Task<string> GetItemPageExport(DirectScrapPageRequest req);
    Task<PagedResultDto<DirectScrapsDto>> GetPage(DirectScrapPageRequest req);
    Task<PagedResultDto<ScrapStoreFormDto>> GetListAsync(ScrapGetStoreFormsInput input);
    Task<ScrapStoreFormDto> GetByReturnId(Guid ReturnOrderId);
}
