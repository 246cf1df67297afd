/*
 * Declares the tag service: paged filtered listing, get, create, update and delete by id, and an
 * Excel export whose input carries a token obtained from GetDownloadTokenAsync.
 */
using Jalrinix.SparePartManagement.Shared;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Jalrinix.SparePartManagement.Tags;

public interface ITagsAppService : IApplicationService
{
    Task<PagedResultDto<TagDto>> GetListAsync(GetTagsInput input);
    Task<TagDto> GetAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<TagDto> CreateAsync(TagCreateDto input);
    Task<TagDto> UpdateAsync(Guid id, TagUpdateDto input);
    Task<IRemoteStreamContent> GetListAsExcelFileAsync(TagExcelDownloadDto input);
    Task<DownloadTokenResultDto> GetDownloadTokenAsync();
}
