using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreStatistic.Dtos;
using Jalrinix.Statistic.EventBus.Models.DataStatistics;
using Jalrinix.Utility.Dtos;
using Jalrinix.WorkOrder.DataStatistics;
using Jalrinix.WorkOrder.DataStatistics.Dtos;
using Jalrinix.WorkOrder.DataStatistics.Orders;
using Jalrinix.WorkOrder.DataStatistics.Orders.Dtos;
using Jalrinix.WorkOrder.Orders;
using Jalrinix.WorkOrder.Orders.Dtos;
using Jalrinix.WorkOrder.Shared;
using Jalrizo.Shared.Identity.Authorization;
using Jalrizo.Shared.Identity.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using System.ComponentModel.Design;
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePartManagement.StoreStatistic
{
    /// <summary>
    /// No members are declared here, so everything this service exposes comes from
    /// SparePartManagementAppService and whatever IStoreStatisticAppService requires.
    /// </summary>
    public class StoreStatisticAppService : SparePartManagementAppService, IStoreStatisticAppService
    {
    }
}
