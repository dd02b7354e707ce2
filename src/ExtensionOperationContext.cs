/*
 * Lets an extension, while inside one operation, hand control-resource, process and
 * process-request work to the host. Each delegated call builds a request tagged with this
 * context's operation id, runs it through a fresh DelegatedOperationRunner, and converts the
 * response. When both ProgressChanged and the parameters' ProgressUpdater are set, the runner is
 * published in _delegatedOperationRunner so that NotifyProgressChanged can feed it. Its callback
 * maps each report through the updater and passes non-null results on to ProgressChanged. Only one
 * progress-reporting delegation may be active at a time; delegations without progress never claim
 * the field.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
    internal sealed class ExtensionOperationContext : IExtensionOperationContext, IDelegatedOperationObserver
    {
        private readonly IExtensionWrapperContext _extensionWrapperContext;
        private readonly int _operationId;

        /// <summary>
        /// Holds the runner of the one delegation currently reporting progress, or null. It is
        /// claimed atomically and cleared when that delegation ends.
        /// </summary>
        private DelegatedOperationRunner _delegatedOperationRunner;

        public ExtensionOperationContext(IExtensionWrapperContext extensionWrapperContext, int operationId)
        {
            _extensionWrapperContext = extensionWrapperContext;
            _operationId = operationId;
        }

        public Action<string> ProgressChanged { get; set; }

        private bool IsProgressEnabled(DelegatedOperationParameters parameters)
        {
            // Progress needs both a listener on this context and a mapper in the parameters.
            // Otherwise the request is sent with ProgressDisabled set.
            return ProgressChanged != null && parameters.ProgressUpdater != null;
        }

        private async Task<TResponse> DelegateOperationAsync<TResponse>
            (DelegatedOperationParameters parameters, OperationRequest request)
            where TResponse : OperationResponse
        {
            using (var delegatedOperationRunner = new DelegatedOperationRunner(_extensionWrapperContext))
            {
                bool progressEnabled = IsProgressEnabled(parameters);
                if (progressEnabled)
                {
                    delegatedOperationRunner.ProgressChanged = report =>
                    {
                        // The updater can return null to drop a report, so only non-null mapped
                        // reports are forwarded.
                        string mappedReport = parameters.ProgressUpdater(report);
                        if (mappedReport != null)
                        {
                            ProgressChanged(mappedReport);
                        }
                    };
                    // CompareExchange claims the field only if it is empty. The throw comes before
                    // the try, so the finally below does not clear the field still held by the
                    // other delegation, while the using still disposes this runner.
                    if (Interlocked.CompareExchange
                        (ref _delegatedOperationRunner, delegatedOperationRunner, null) != null)
                    {
                        throw new InvalidOperationException("Another delegated operation is already reporting the progress.");
                    }
                }
                try
                {
                    return await delegatedOperationRunner
                        .RunAsync<TResponse>(request, parameters.CancellationToken)
                        .ConfigureAwait(false);
                }
                finally
                {
                    if (progressEnabled)
                    {
                        // Frees the slot so a later delegation with progress can claim it.
                        _delegatedOperationRunner = null;
                    }
                }
            }
        }

        //--------------------------------------------------------------------------------

        async Task IExtensionOperationContext.DelegateControlResourceAsync(DelegateControlResourceParameters parameters)
        {
            if (parameters == null) throw new ArgumentNullException("parameters");
            // OutputProperties is the result slot filled at the end, so it must start empty.
            if (parameters.OutputProperties != null) throw new InvalidOperationException("Unexpected output properties.");

            var request = new ControlResourceRequest
            {
                Action = parameters.Action,
                InputItems = parameters.InputItems == null ? null : parameters.InputItems
                    .Cast<ControlResourceInputItem>()
                    .Select(i => new System.Collections.Generic.KeyValuePair<string, string>(i.FilePath, i.Name))
                    .ToArray(),
                InputParameters = parameters.InputParameters == null ? null : parameters.InputParameters
                    .Select(p => new System.Collections.Generic.KeyValuePair<string, string>(p.Name, p.Value))
                    .ToArray(),
                OperationId = _operationId,
                OutputDirectory = parameters.OutputDirectory,
                ProgressDisabled = !IsProgressEnabled(parameters),
                ResourceName = parameters.ResourceName
            };
            ControlResourceResponse response = await DelegateOperationAsync<ControlResourceResponse>
                (parameters, request)
                .ConfigureAwait(false);
            // Response properties are copied into a read-only list. A null list in the response
            // leaves OutputProperties null.
            parameters.OutputProperties = response.OutputProperties == null ? null : response.OutputProperties
                .Select(p => new Print3d.Drivers.Property
                {
                    Name = p.Name,
                    Value = p.Value
                })
                .ToList()
                .AsReadOnly();
        }

        //--------------------------------------------------------------------------------

        Print3d.Drivers.ControlResourceInputItem IExtensionOperationContext.CreateControlResourceInputItemFromFile
            (string fullPath, string name)
        {
            if (fullPath == null) throw new ArgumentNullException("fullPath");
            if (name == null) throw new ArgumentNullException("name");
            return new ControlResourceInputItem(fullPath, name);
        }

        //--------------------------------------------------------------------------------

        Print3d.Drivers.ControlResourceInputParameter IExtensionOperationContext.CreateControlResourceInputParameter(string name, string value)
        {
            if (name == null) throw new ArgumentNullException("name");
            if (value == null) throw new ArgumentNullException("value");
            return new ControlResourceInputParameter(name, value);
        }

        //--------------------------------------------------------------------------------

        Task IExtensionOperationContext.DelegateProcessAsync(DelegateProcessParameters parameters)
        {
            // This method is not async, so a null parameters or a null ProcessorIds fails
            // synchronously to the caller rather than through the returned task. The
            // ProcessResponse itself is discarded.
            if (parameters == null) throw new ArgumentNullException("parameters");
            var request = new ProcessRequest
            {
                InputDirectory = parameters.InputDirectory,
                OperationId = _operationId,
                OutputDirectory = parameters.OutputDirectory,
                ProcessorIds = parameters.ProcessorIds.ToArray(),
                ProgressDisabled = !IsProgressEnabled(parameters)
            };
            return DelegateOperationAsync<ProcessResponse>(parameters, request);
        }

        //--------------------------------------------------------------------------------

        async Task<string> IExtensionOperationContext.DelegateProcessRequestAsync
            (DelegateProcessRequestParameters parameters)
        {
            if (parameters == null) throw new ArgumentNullException("parameters");
            var request = new ProcessRequestRequest
            {
                Data = parameters.Request,
                OperationId = _operationId
            };
            ProcessRequestResponse response = await DelegateOperationAsync<ProcessRequestResponse>
                (parameters, request)
                .ConfigureAwait(false);
            return response.Data;
        }

        //--------------------------------------------------------------------------------

        void IDelegatedOperationObserver.NotifyProgressChanged(string report)
        {
            // Host progress goes to the runner published by the active progress-reporting
            // delegation.
            _delegatedOperationRunner.AddProgress(report);
        }
    }
}
