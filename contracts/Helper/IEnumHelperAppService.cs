/*
 * Exposes one synchronous call that returns an EnumDto from Jalrinix.Utility.
 */
using Jalrinix.Utility;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.Helper;

public interface IEnumHelperAppService : IApplicationService
{
    EnumDto GetEnums();
}
