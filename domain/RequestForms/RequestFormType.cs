/*
 * Kinds of request form; the type picks the batch prefix in GetNextBatchAsync.
 */
using System.ComponentModel;

namespace Jalrinix.SparePartManagement.RequestForms;

public enum RequestFormType
{
    [Description("申领")] Request = 0,
    [Description("移库")] Move = 1,
    [Description("采购")] Purchase = 2,
    [Description("计划")] Plan = 3,
    [Description("工单")] WorkOrder = 4
}
