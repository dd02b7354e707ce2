// Stand-in for the print host, which loads the wrapper and is not rebuilt here: a plain host for
// one device that runs requests on wrappers and keeps, as one line each, what they tell it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using DriverWrapperContracts;
using Print3d;

namespace PrintHost
{
    public sealed class Host : IDriverWrapperContext, IMonitorWrapperContext
    {
        private readonly List<string> _lines = new List<string>();
        private readonly ConcurrentDictionary<string, PrintRequest> _printRequests = new ConcurrentDictionary<string, PrintRequest>();
        private int _lastEventOperationId = 100000;

        public Host()
        {
            Log = new HostLog(message => AddLine("warning: " + message));
        }

        public Version ApiVersion { get; } = new Version(1, 0);

        public Guid DeviceId { get; } = Guid.NewGuid();

        public Guid DeviceModelId { get; } = Guid.NewGuid();

        public LogBase Log { get; }

        /// <summary>
        /// The driver wrapper that this host serves, to which delegated progress goes back.
        /// </summary>
        public IDriverWrapper Source { get; set; }

        /// <summary>
        /// Another plug-in's wrapper, which runs delegated operations and events.
        /// </summary>
        public IDriverWrapper Target { get; set; }

        public string[] Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        /// <summary>
        /// Runs one request on a driver or monitor wrapper, with its progress kept as lines.
        /// </summary>
        public OperationResponse Execute(object plugIn, OperationRequest request)
        {
            if (request is PrintRequest printRequest)
                _printRequests[printRequest.UploadId] = printRequest;
            return Run(() => plugIn is IDriverWrapper driver ? driver.ExecuteOperation(request) : ((IMonitorWrapper)plugIn).ExecuteOperation(request),
                report => AddLine("progress: " + report));
        }

        private static OperationResponse Run(Func<OperationResponse> execute, Action<string> progressChanged)
        {
            OperationContext previous = OperationContext.Current;
            OperationContext.Current = new OperationContext(progressChanged);
            try
            {
                return execute();
            }
            finally
            {
                OperationContext.Current = previous;
            }
        }

        private void AddLine(string line)
        {
            lock (_lines) _lines.Add(line);
        }

        private static string Describe(PrintDetailsState state)
        {
            return (state.Attachments ? "attachments" : "information") + ", complete " + state.Complete + ", " + state.Log;
        }

        OperationResponse IExtensionWrapperContext.DelegateOperation(OperationRequest request)
        {
            if (Target == null)
                throw new NotSupportedOperationException("No plug-in takes delegated operations.", null);
            // A request that disables progress has none to hand back.
            bool progressDisabled = (request as ControlResourceRequest)?.ProgressDisabled == true || (request as ProcessRequest)?.ProgressDisabled == true;
            return Run(() => Target.ExecuteOperation(request), report =>
            {
                if (!progressDisabled)
                    Source.NotifyDelegatedOperationProgressChanged(request.OperationId, report);
            });
        }

        NotifyEventResponse INotifyEvent.NotifyEvent(NotifyCustomEventRequest request)
        {
            if (Target == null)
                throw new NotSupportedOperationException("No plug-in takes events.", null);
            var response = (CustomEventResponse)Target.ExecuteOperation(new CustomEventRequest
            {
                OperationId = Interlocked.Increment(ref _lastEventOperationId),
                EventId = request.EventId,
                InputData = request.InputData,
                WaitForCompletion = request.WaitForCompletion
            });
            return new NotifyCustomEventResponse { OutputData = response.OutputData };
        }

        void IDriverWrapperContext.NotifyPropertiesChanged(Property[] properties)
        {
            foreach (var property in properties)
                AddLine("property " + property.Name + " = " + property.Value);
        }

        void IDriverWrapperContext.NotifyPrintDetailsStateChanged(int operationId, PrintDetailsState state)
        {
            AddLine("print details of operation " + operationId + ": " + Describe(state));
        }

        void IDriverWrapperContext.NotifyProcessorsReleased(int operationId, Guid[] processorIds)
        {
            AddLine("processors released by operation " + operationId + ": " + string.Join(", ", processorIds));
        }

        PrintRequest IMonitorWrapperContext.TryGetPrintRequest(string uploadId)
        {
            return _printRequests.TryGetValue(uploadId, out var request) ? request : null;
        }

        void IMonitorWrapperContext.NotifyPrintDetailsStateChanged(string uploadId, PrintDetailsState state)
        {
            AddLine("print details of upload " + uploadId + ": " + Describe(state));
        }

        void IMonitorWrapperContext.NotifyDeviceStateChanged(string xmlReport)
        {
            AddLine("device state: " + xmlReport);
        }

        private sealed class HostLog : LogBase
        {
            private readonly Action<string> _warn;

            public HostLog(Action<string> warn)
            {
                _warn = warn;
            }

            public override void Warning(string message)
            {
                _warn(message);
            }
        }
    }
}
