using System.Threading.Tasks;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.StoreCheckJobs;

public interface IStoreCheckJobManager : IDomainService
{
    /// <summary>
    /// Cancels the job and its check forms that are not finished.
    /// </summary>
    Task CancelAsync(StoreCheckJob job, string? remark);
}
