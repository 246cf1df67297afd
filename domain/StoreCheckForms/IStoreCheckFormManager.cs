using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePartManagement.StoreCheckForms;

public interface IStoreCheckFormManager : IDomainService
{
    /// <summary>
    /// Builds a new form with a new batch (not saved); <paramref name="isDraft"/> false builds it
    /// submitted (status Check).
    /// </summary>
    StoreCheckForm Create(Guid roomId, Guid userId, string? userName, Guid? planId, Guid? jobId, bool isDraft,
        string? remark, string? title, DateTime checkBegin, DateTime? checkEnd);

    /// <summary>
    /// Adds an item per SKU of the form's products in its room (number before = the SKU's stock)
    /// and inserts the form.
    /// </summary>
    Task<StoreCheckForm> CreateAsync(StoreCheckForm form);

    /// <summary>
    /// Creates the forms that count every product with stock in the room: one form, or, when the
    /// setting CheckForms.AutoSplitCheckForms is on, one per CheckForms.AutoSplitCheckFormsBaseCount
    /// products. The template is the first of them; the others copy it.
    /// </summary>
    Task<IEnumerable<StoreCheckForm>> CreateCheckFormsByRoomAsync(Guid roomId, StoreCheckForm template);

    /// <summary>
    /// Saves the form; a submitted form of a job puts the job into auditing.
    /// </summary>
    Task<StoreCheckForm> UpdateAsync(StoreCheckForm form);
}
