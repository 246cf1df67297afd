// Stands in for Jalrinix.WorkOrder's contracts (the maker's work-order module): orders from the host configuration's list.
using MakerStubs;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Jalrinix.WorkOrder
{
    public class WorkOrderApplicationContractsModule : AbpModule
    {
    }
}

namespace Jalrinix.WorkOrder.Orders
{
    public class OrderDto
    {
        public string Code { get; set; }

        /// <summary>The device the order is about, if any.</summary>
        public Guid? DeviceId { get; set; }
    }

    public interface IOrderLookupAppService
    {
        /// <summary>The order of the code; null if none.</summary>
        Task<OrderDto?> GetByCodeAsync(string code);
    }

    public class OrderLookupAppService(IConfiguration configuration) : IOrderLookupAppService, ITransientDependency
    {
        public Task<OrderDto?> GetByCodeAsync(string code)
        {
            return Task.FromResult(configuration.GetMakerList<OrderDto>("WorkOrders").FirstOrDefault(x => x.Code == code));
        }
    }
}
