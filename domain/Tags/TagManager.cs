/*
 * Domain service that creates and updates tags through ITagRepository. Create gives a new Guid and
 * the current tenant and saves at once. Update loads by id and overwrites the count and the name.
 */
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.Tags;

public class TagManager : DomainService
{
    private readonly ITagRepository _tagRepository;

    public TagManager(ITagRepository tagRepository)
    {
        _tagRepository = tagRepository;
    }

    public virtual async Task<Tag> CreateAsync(int usageCount, string name)
    {
        var tag = new Tag(GuidGenerator.Create(), usageCount, name)
        {
            TenantId = CurrentTenant.Id
        };

        return await _tagRepository.InsertAsync(tag, autoSave: true);
    }

    public virtual async Task<Tag> UpdateAsync(Guid id, int usageCount, string name)
    {
        // GetAsync throws for an unknown id, so a missing tag is never inserted by an update.
        var tag = await _tagRepository.GetAsync(id);

        tag.UsageCount = usageCount;
        tag.Name = name;

        return await _tagRepository.UpdateAsync(tag);
    }
}
