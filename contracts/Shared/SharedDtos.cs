/*
 * Shared inputs and outputs: the download-token result, the batch-delete input with its service
 * interface, and a generic id-and-name lookup with a filtered paged request.
 */
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.Shared;

public class DownloadTokenResultDto
{
    /// <summary>
    /// null! only silences the nullable warning; Token stays null until it is assigned.
    /// </summary>
    public string Token { get; set; } = null!;
}

public class DeleteBatchDto
{
    public List<Guid> Ids { get; set; } = new();
}

/// <summary>
/// A service that deletes several entities in one call.
/// </summary>
public interface IDeleteBatchSupportted
{
    Task DeleteBatchAsync(DeleteBatchDto input);
}

public class LookupDto<TKey>
{
    public TKey Id { get; set; } = default!;

    public string DisplayName { get; set; } = null!;
}

public class LookupRequestDto : PagedResultRequestDto
{
    public string? Filter { get; set; }
}
