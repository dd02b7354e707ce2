/*
 * Hosts one monitor loaded from an assembly path and routes host operation requests to it.
 * LoadRequest and UnloadRequest are handled here. Any other request is wrapped in a matching
 * operation context, run by the monitor, and answered with the response read from that context.
 * Load must come before any other operation, because all of them call the loaded monitor. Device
 * state changes raised by the monitor are forwarded to the host as XML reports.
 */
using System;
using System.Linq;
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
    public sealed class MonitorWrapper : IMonitorWrapper
    {
        //--------------------------------------------------------------------------------

        private readonly IMonitorWrapperContext _monitorWrapperContext;
        /// <summary>
        /// Null until Load runs and again after Unload.
        /// </summary>
        private IMonitor _monitor;

        //--------------------------------------------------------------------------------

        public MonitorWrapper(IMonitorWrapperContext monitorWrapperContext)
        {
            _monitorWrapperContext = monitorWrapperContext;
        }

        //--------------------------------------------------------------------------------

        OperationResponse IMonitorWrapper.ExecuteOperation(OperationRequest request)
        {
            var loadRequest = request as LoadRequest;
            if (loadRequest != null)
            {
                Load(loadRequest.MonitorPath);
                return OperationResponse.Completed;
            }
            if (request is UnloadRequest)
            {
                Unload();
                return OperationResponse.Completed;
            }
            // Unknown request types throw NotSupportedException here, before the monitor is
            // called.
            IOperationContext operationContext = CreateOperationContext(request);
            try
            {
                _monitor.ExecuteOperation(operationContext);
            }
            catch (Print3d.Drivers.NotSupportedOperationException ex)
            {
                // Converts the driver-side exception into the contracts type, keeping its message
                // and the original as the inner exception.
                throw new DriverWrapperContracts.NotSupportedOperationException(ex.Message, ex);
            }
            // The response is read from the context after the monitor has run with it. The cast
            // requires every context type built below to implement IOperation.
            return ((IOperation)operationContext).Response;
        }

        //--------------------------------------------------------------------------------

        private void Load(string path)
        {
            // Runs before LoadFrom and GetTypes, which may need the monitor's referenced
            // assemblies.
            AssemblyResolver.ResolveDependenciesOf(path);

            // Single throws InvalidOperationException unless exactly one concrete type implements
            // IMonitor. That type needs a public constructor that accepts the MonitorContext.
            Type monitorType = System.Reflection.Assembly.LoadFrom(path)
                .GetTypes()
                .Where(t => !t.IsAbstract && t.GetInterfaces().Contains(typeof(IMonitor)))
                .Single();
            _monitor = (IMonitor)Activator.CreateInstance(monitorType, new MonitorContext(_monitorWrapperContext));

            _monitor.DeviceStateChanged += (sender, e) => _monitorWrapperContext.NotifyDeviceStateChanged(e.XmlReport);
        }

        //--------------------------------------------------------------------------------

        private void Unload()
        {
            if (_monitor != null)
            {
                // Disposal is optional: only monitors that implement IDisposable are disposed. The
                // field is cleared either way, so a repeated Unload does nothing.
                var disposable = _monitor as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
                _monitor = null;
            }
        }

        //--------------------------------------------------------------------------------

        private static IOperationContext CreateOperationContext(OperationRequest request)
        {
            // Each request type maps to one context class. Because the checks use is, a request
            // matches the first branch whose type it is or derives from.
            IOperationContext operationContext;
            if (request is DeviceAddedRequest)
            {
                operationContext = new DeviceAddedContext(request);
            }
            else if (request is AttachToDeviceRequest)
            {
                operationContext = new AttachToDeviceContext(request);
            }
            else if (request is DetachFromDeviceRequest)
            {
                operationContext = new DetachFromDeviceContext(request);
            }
            else if (request is DeviceRemovalRequest)
            {
                operationContext = new DeviceRemovalContext(request);
            }
            else if (request is ControlResourceRequest)
            {
                operationContext = new ControlResourceContext((ControlResourceRequest)request);
            }
            else if (request is CustomEventRequest)
            {
                operationContext = new CustomEventContext((CustomEventRequest)request);
            }
            else
            {
                throw new NotSupportedException(string.Format("Unsupported \"{0}\".", request.GetType()));
            }
            return operationContext;
        }

        //--------------------------------------------------------------------------------
    }
}
