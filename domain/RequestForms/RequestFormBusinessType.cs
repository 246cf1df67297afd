/*
 * Kinds of business a request form can be linked to.
 */
using System.ComponentModel;

namespace Jalrinix.SparePartManagement.RequestForms;

public enum RequestFormBusinessType
{
    [Description("设备维修")] DeviceMaintenance = 0
}
