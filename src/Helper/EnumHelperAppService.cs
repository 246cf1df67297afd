/*
 * Returns an EnumDto with none of its members set here.
 */
using Jalrinix.Utility;

namespace Jalrinix.SparePartManagement.Helper
{
    public class EnumHelperAppService : SparePartManagementAppService, IEnumHelperAppService
    {
        public EnumDto GetEnums()
        {
            return new EnumDto {};
        }
    }
}
