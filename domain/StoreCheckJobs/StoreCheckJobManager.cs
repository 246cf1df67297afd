/*
 * Cancels a job together with its open check forms. Every form of the job that is not Finished or
 * Canceled is set to Canceled, the forms are saved, and then the job is saved.
 */
using System.Threading.Tasks;
using Jalrinix.SparePartManagement.StoreCheckForms;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.StoreCheckJobs;

public class StoreCheckJobManager(
    IStoreCheckJobRepository storeCheckJobRepository,
    IStoreCheckFormRepository storeCheckFormRepository) : DomainService, IStoreCheckJobManager
{
    public virtual async Task CancelAsync(StoreCheckJob job, string? remark)
    {
        // The job changes only in memory here and is saved last, after its forms.
        job.Cancel(remark);
        var forms = await storeCheckFormRepository
            .GetListAsync(x => x.JobId == job.Id && x.Status != StoreCheckFormStatus.Finished &&
                               x.Status != StoreCheckFormStatus.Canceled)
            .ConfigureAwait(false);
        foreach (var form in forms) form.SetStatus(StoreCheckFormStatus.Canceled);
        await storeCheckFormRepository.UpdateManyAsync(forms).ConfigureAwait(false);
        await storeCheckJobRepository.UpdateAsync(job).ConfigureAwait(false);
    }
}
