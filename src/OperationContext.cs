/*
 * Base class for driver operations that ties a typed request and response to the Print3d driver
 * context and to the wrapper's IOperation. Progress reports go to the ambient
 * DriverWrapperContracts operation. Cancellation comes from a token source that this object owns.
 * Extension calls such as delegating processes or control resources are forwarded to an
 * ExtensionOperationContext. Only the constructors that take an IExtensionWrapperContext create
 * that context, so the extension members need one of them.
 */
using Print3d.Drivers;
using DriverWrapperContracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DriverClrWrapper
{
    internal abstract class OperationContext<TRequest, TResponse> :
        Print3d.Drivers.OperationContext,
        IExtensionOperationContext,
        IOperation,
        IDelegatedOperationObserver,
        IDisposable
        where TRequest : OperationRequest
        where TResponse : OperationResponse, new()
    {
        /// <summary>
        /// Stays null when one of the two constructors without an IExtensionWrapperContext is used.
        /// </summary>
        private readonly ExtensionOperationContext _extensionOperationContext;
        /// <summary>
        /// Cancelled through IOperation.CancelAsync and disposed only by Dispose(true).
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// The new() constraint on TResponse lets this build a default, empty response.
        /// </summary>
        protected OperationContext(TRequest request)
            : this(request, new TResponse())
        {
        }

        protected OperationContext(TRequest request, TResponse response)
        {
            Request = request;
            Response = response;
        }

        protected OperationContext(IExtensionWrapperContext extensionWrapperContext, TRequest request)
            : this(extensionWrapperContext, request, new TResponse())
        {
        }

        /// <summary>
        /// Chains to the request/response constructor first, so Request is set before its
        /// OperationId keys the extension context.
        /// </summary>
        protected OperationContext(IExtensionWrapperContext extensionWrapperContext, TRequest request, TResponse response)
            : this(request, response)
        {
            _extensionOperationContext = new ExtensionOperationContext(
                extensionWrapperContext,
                request.OperationId
            );
            // The null-conditional makes this null for any request that isn't a ProcessRequest.
            // Null is not equal to false, so progress is wired only for a ProcessRequest whose
            // ProgressDisabled is false.
            if ((request as ProcessRequest)?.ProgressDisabled == false)
            {
                _extensionOperationContext.ProgressChanged = ReportProgress;
            }
        }

        /// <summary>
        /// Passes false so the finalizer leaves the managed token source alone.
        /// </summary>
        ~OperationContext()
        {
            Dispose(false);
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do, so it is skipped.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cts.Dispose();
            }
        }

        #endregion IDisposable

        #region Common properties for all OperationContexts

        // Note we expose these as protected properties to give clients access to common
        // functionality shared by all kinds of OperationContexts, without giving them the
        // option of setting them (which they should get via constructor parameters).

        protected TRequest Request { get; }
        protected TResponse Response { get; }

        #endregion

        #region Print3d Printer Driver OperationContext overrides

        /// <summary>
        /// Reports to the operation that is current at call time, not to an instance field.
        /// </summary>
        public override void ReportProgress(string report)
        {
            DriverWrapperContracts.OperationContext.Current.NotifyProgressChanged(report);
        }

        public sealed override bool WaitForCompletion => Request.WaitForCompletion;

        /// <summary>
        /// Only sets the status on the response that IOperation.Response returns.
        /// </summary>
        public override void SetComplete()
        {
            Response.Status = OperationStatus.Success;
        }

        #endregion Print3d Printer Driver OperationContext overrides

        #region OperationWrapper OperationContext overrides

        /// <summary>
        /// Sealed so derived operations can't swap in a token that CancelAsync would not cancel.
        /// </summary>
        public sealed override CancellationToken CancellationToken => _cts.Token;

        /// <summary>
        /// Cancel runs registered callbacks synchronously on the caller's thread. Called after
        /// Dispose, it throws ObjectDisposedException.
        /// </summary>
        void IOperation.CancelAsync()
        {
            _cts.Cancel();
        }

        OperationResponse IOperation.Response => Response;

        #endregion OperationWrapper OperationContext overrides

        #region Implementation of Print3d IExtensionOperationContext API

        /// <summary>
        /// Each extension member casts to the interface and forwards to the shared extension
        /// context.
        /// </summary>
        Task IExtensionOperationContext.DelegateControlResourceAsync(DelegateControlResourceParameters parameters)
        {
            return ((IExtensionOperationContext)_extensionOperationContext).DelegateControlResourceAsync(parameters);
        }

        Print3d.Drivers.ControlResourceInputItem IExtensionOperationContext.CreateControlResourceInputItemFromFile(
            string fullPath,
            string name
        )
        {
            return ((IExtensionOperationContext)_extensionOperationContext).CreateControlResourceInputItemFromFile(fullPath, name);
        }

        Print3d.Drivers.ControlResourceInputParameter IExtensionOperationContext.CreateControlResourceInputParameter(
            string name,
            string value
        )
        {
            return ((IExtensionOperationContext)_extensionOperationContext).CreateControlResourceInputParameter(name, value);
        }

        Task IExtensionOperationContext.DelegateProcessAsync(DelegateProcessParameters parameters)
        {
            return ((IExtensionOperationContext)_extensionOperationContext).DelegateProcessAsync(parameters);
        }

        Task<string> IExtensionOperationContext.DelegateProcessRequestAsync(DelegateProcessRequestParameters parameters)
        {
            return ((IExtensionOperationContext)_extensionOperationContext).DelegateProcessRequestAsync(parameters);
        }

        void IDelegatedOperationObserver.NotifyProgressChanged(string report)
        {
            ((IDelegatedOperationObserver)_extensionOperationContext).NotifyProgressChanged(report);
        }

        #endregion Implementation of Print3d IExtensionOperationContext API
    }
}
