/*
 * Hands out one print context per upload id, built on first request from the monitor wrapper
 * context's print request and cached for later calls.
 */
using System;
using System.Collections.Concurrent;
using DriverWrapperContracts;
using Nordeno.Linq;
using Print3d.Drivers;

namespace DriverClrWrapper
{
    internal sealed class PrintContextProvider
    {
        private readonly IMonitorWrapperContext _monitorWrapperContext;
        private readonly ConcurrentDictionary<string, IPrintContext> _printContexts = EnumerableEx.CreateConcurrentDictionary<string, IPrintContext>();

        public PrintContextProvider(IMonitorWrapperContext monitorWrapperContext)
        {
            _monitorWrapperContext = monitorWrapperContext;
        }

        public IPrintContext TryGetPrintContext(string uploadId)
        {
            if (string.IsNullOrEmpty(uploadId))
            {
                throw new ArgumentException("Upload identifier cannot be empty.");
            }

            // A missing request yields null, and that null is cached too, so later calls for the
            // same id return null without asking again. Under contention the factory may run more
            // than once, but only one value is stored.
            return _printContexts.GetOrAdd(uploadId, _ =>
            {
                var request = _monitorWrapperContext.TryGetPrintRequest(uploadId);
                if (request == null)
                {
                    return null;
                }

                return new PrintContextOnDemand(_monitorWrapperContext, request);
            });
        }
    }
}
