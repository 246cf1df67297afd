/*
 * Contract for batch numbering and for carrying out approved move forms.
 */
using System.Threading.Tasks;

namespace Jalrinix.SparePartManagement.RequestForms;

public interface IRequestFormManager
{
    Task<string> GetNextBatchAsync(RequestFormType formType);

    /// <summary>
    /// 执行审核通过的移库单：按明细把库存从原 SKU 移到目标库房库位
    /// </summary>
    Task MoveAsync(RequestForm requestForm);
}
