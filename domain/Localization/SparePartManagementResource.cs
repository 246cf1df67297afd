/*
 * Marker type that names the module's localization resource "SparePartManagement".
 */
using Volo.Abp.Localization;

namespace Jalrinix.SparePartManagement.Localization;

[LocalizationResourceName("SparePartManagement")]
public class SparePartManagementResource
{
}
