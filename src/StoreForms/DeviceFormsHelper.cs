/*
 * Fills in a store form's device ID from the work order behind its linked request form. It does
 * this only when that request form is a work-order form of the device-maintenance business type.
 * The request form is fetched by ID, and its business key is used as the order code. The order
 * lookup service is then resolved and the order fetched. Any failure is logged rather than thrown.
 */
using Jalrinix.SparePartManagement.RequestForms;
using Jalrinix.WorkOrder.Orders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.SparePartManagement.StoreForms
{
    public class DeviceFormsHelper : ITransientDependency
    {
        private readonly IRequestFormRepository _requestFormRepository;

        /// <summary>
        /// Used to resolve the order lookup service only when a device-maintenance request form is
        /// found.
        /// </summary>
        public IAbpLazyServiceProvider AbpLazyServiceProvider { get; set; }

        public ILogger<DeviceFormsHelper> Logger { get; set; }

        public DeviceFormsHelper( IRequestFormRepository requestFormRepository)
        {
            // Starts as a no-op logger, so logging calls are safe before a real logger is
            // assigned.
            Logger = NullLogger<DeviceFormsHelper>.Instance;
            _requestFormRepository = requestFormRepository;
        }

        public virtual async Task LinkToDeviceAsync(StoreForm sf)
        {
            try
            {
                if (sf.RequestFormId != null)
                {
                    var requestFormEntity = await _requestFormRepository.FindAsync(sf.RequestFormId.Value).ConfigureAwait(false);

                    // A request form that is missing or not a work-order form leaves sf unchanged.
                    if (requestFormEntity != null && requestFormEntity.FormType == RequestFormType.WorkOrder)
                    {
                        if (requestFormEntity.BusinessType == RequestFormBusinessType.DeviceMaintenance)
                        {
                            IOrderLookupAppService ordAppService = AbpLazyServiceProvider.LazyGetRequiredService<IOrderLookupAppService>();

                            if (ordAppService != null)
                            {
                                var ord = await ordAppService.GetByCodeAsync(requestFormEntity.BusinessKey).ConfigureAwait(false);

                                if (ord != null)
                                {
                                    // An order without a device leaves the form's current device
                                    // ID as it is.
                                    if (ord.DeviceId.HasValue)
                                        sf.SetDeviceId(ord.DeviceId.Value);
                                }
                                else
                                {
                                    Logger.LogWarning($"单据关联的工单编号{requestFormEntity.BusinessKey}没有找到对用的工单！");
                                }

                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are swallowed, so the caller carries on with sf possibly left
                // unchanged.
                Logger.LogError($"单据关联设备时出错！");
                Logger.LogException(e);
            }
        }
    }
}
