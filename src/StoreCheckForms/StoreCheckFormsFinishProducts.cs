using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalrinix.SparePartManagement.StoreCheckForms
{
    public partial class StoreCheckFormsAppService
    {
        /// <summary>
        /// The products of the form that are finished without being counted (left out of the
        /// count), which the Checked list leaves out.
        /// </summary>
        private async Task<IEnumerable<Guid>> GetFinishProductsAsync(StoreCheckFormProductRequestDto input)
        {
            return await _storeCheckFormRepository.GetCanceledProductIdsAsync(input.FormId).ConfigureAwait(false);
        }
    }
}
