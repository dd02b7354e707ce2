/*
 * Adapts a print request to the driver's print context. It gives the driver the request's upload
 * id, output directories and completion flag, and forwards attachment and information state
 * changes to the driver wrapper context under the operation id. The host cancels through a token
 * source whose token the driver sees. Progress reports go to the ambient OperationContext.Current
 * rather than to the wrapper context, and pausing or resuming only logs a warning.
 */
using System.Threading;
using DriverWrapperContracts;
using Print3d.Drivers;
using IOperationContext = Print3d.Drivers.IOperationContext;
using OperationContext = DriverWrapperContracts.OperationContext;

namespace DriverClrWrapper
{
    internal sealed class PrintContext: PrintContextEvents, IPrintContext, IOperation, IPausableOperation, System.IDisposable
    {
        private readonly IDriverWrapperContext _driverWrapperContext;
        private readonly PrintRequest _request;
        private readonly OperationResponse _response = new OperationResponse();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public PrintContext(IDriverWrapperContext driverWrapperContext, PrintRequest request)
        {
            _driverWrapperContext = driverWrapperContext;
            _request = request;
        }

        public void Dispose()
        {
            _cts.Dispose();
        }

        public override void NotifyAttachmentsStateChanged(PrintAttachmentsState state)
        {
            // Both notifications share one state type, and Attachments tells the receiver which
            // report the Complete and Log values belong to.
            _driverWrapperContext.NotifyPrintDetailsStateChanged(_request.OperationId, new PrintDetailsState
            {
                Attachments = true,
                Complete = state.Complete,
                Log = state.Log
            });
        }

        public override void NotifyInformationStateChanged(PrintInformationState state)
        {
            _driverWrapperContext.NotifyPrintDetailsStateChanged(_request.OperationId, new PrintDetailsState
            {
                Attachments = false,
                Complete = state.Complete,
                Log = state.Log
            });
        }

        string IPrintContext.UploadId => _request.UploadId;

        string IPrintContext.AttachmentsOutputDirectory => _request.AttachmentsOutputDirectory;

        string IPrintContext.InformationOutputDirectory => _request.InformationOutputDirectory;

        public override void ReportProgress(string xmlReport)
        {
            OperationContext.Current.NotifyProgressChanged(xmlReport);
        }

        public override bool WaitForCompletion => _request.WaitForCompletion;

        /// <summary>
        /// Only marks the response as ended; nothing else in this class changes Status.
        /// </summary>
        public override void SetComplete()
        {
            _response.Status = OperationStatus.Ended;
        }

        public override CancellationToken CancellationToken => _cts.Token;

        /// <summary>
        /// Calling this after Dispose throws ObjectDisposedException, because Dispose disposes the
        /// token source.
        /// </summary>
        void IOperation.CancelAsync()
        {
            _cts.Cancel();
        }

        OperationResponse IOperation.Response => _response;

        void IPausableOperation.PauseAsync()
        {
            _driverWrapperContext.Log.Warning("Cannot pause the printing for " + _request.UploadId);
        }

        void IPausableOperation.ResumeAsync()
        {
            _driverWrapperContext.Log.Warning("Cannot resume the printing for " + _request.UploadId);
        }
    }
}
