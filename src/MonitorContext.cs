/*
 * Supplies the driver context for a loaded monitor. Device identity, API version and log come
 * straight from the monitor wrapper context. Print contexts are looked up through a
 * PrintContextProvider built from the same context, and events are created by EventFactory with
 * that context as their notifier. Property-change notifications are rejected, since only a driver
 * may send them.
 */
using System;
using System.Collections.Generic;
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
    internal sealed class MonitorContext : IDriverContext, IEventFactory
    {
        //--------------------------------------------------------------------------------

        private readonly IMonitorWrapperContext _monitorWrapperContext;
        /// <summary>
        /// Created once per context, so every TryGetPrintContext call goes to the same provider.
        /// </summary>
        private readonly PrintContextProvider _printContextProvider;

        //--------------------------------------------------------------------------------

        public MonitorContext(IMonitorWrapperContext monitorWrapperContext)
        {
            _monitorWrapperContext = monitorWrapperContext;
            _printContextProvider = new PrintContextProvider(monitorWrapperContext);
        }

        //--------------------------------------------------------------------------------

        Version IDriverContext.ApiVersion { get { return _monitorWrapperContext.ApiVersion; } }

        Guid IDriverContext.DeviceId { get { return _monitorWrapperContext.DeviceId; } }
        Guid IDriverContext.DeviceModelId { get { return _monitorWrapperContext.DeviceModelId; } }

        Print3d.LogBase IDriverContext.Log { get { return _monitorWrapperContext.Log; } }

        IPrintContext IDriverContext.TryGetPrintContext(string uploadId)
        {
            return _printContextProvider.TryGetPrintContext(uploadId);
        }

        void IDriverContext.NotifyPropertiesChanged(IEnumerable<Print3d.Drivers.Property> properties)
        {
            throw new NotSupportedException("This method should only be called by a driver.");
        }

        //--------------------------------------------------------------------------------

        Print3d.Drivers.Event IEventFactory.CreateEvent(Type eventType)
        {
            // The wrapper context is also the INotifyEvent that the created event uses when it is
            // notified.
            return EventFactory.CreateEvent(eventType, _monitorWrapperContext);
        }

        //--------------------------------------------------------------------------------
    }
}
