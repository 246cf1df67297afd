using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePartManagement.StoreBoxes;

public interface IStoreBoxRepository : IRepository<StoreBox, Guid>
{
    Task<StoreBox?> FindByCodeAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// The codes of the boxes that start with <paramref name="prefix"/>.
    /// </summary>
    Task<List<string>> GetCodesStartWithAsync(string prefix, CancellationToken cancellationToken = default);
}
