/*
 * Gives a monitor a print context for an upload that is only reported on, not run. Both state
 * notifications go to the host as print details state for the request's upload id, and the output
 * directories come from the print request. Progress reporting and completion throw
 * InvalidOperationException, WaitForCompletion is always false, and the cancellation token never
 * fires.
 */
using System;
using System.Threading;
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
    internal sealed class PrintContextOnDemand : PrintContextEvents, IPrintContext
    {
        //--------------------------------------------------------------------------------

        private readonly IMonitorWrapperContext _monitorWrapperContext;
        private readonly PrintRequest _request;

        //--------------------------------------------------------------------------------

        public PrintContextOnDemand(IMonitorWrapperContext monitorWrapperContext, PrintRequest printRequest)
        {
            _monitorWrapperContext = monitorWrapperContext;
            _request = printRequest;
        }

        //--------------------------------------------------------------------------------

        public override void NotifyAttachmentsStateChanged(PrintAttachmentsState state)
        {
            // Attachments = true marks this state as the attachments part.
            // NotifyInformationStateChanged sends the same shape with false, so this flag is what
            // separates the two kinds of report.
            _monitorWrapperContext.NotifyPrintDetailsStateChanged(_request.UploadId, new PrintDetailsState
            {
                Attachments = true,
                Complete = state.Complete,
                Log = state.Log
            });
        }

        public override void NotifyInformationStateChanged(PrintInformationState state)
        {
            _monitorWrapperContext.NotifyPrintDetailsStateChanged(_request.UploadId, new PrintDetailsState
            {
                Attachments = false,
                Complete = state.Complete,
                Log = state.Log
            });
        }

        string IPrintContext.UploadId { get { return _request.UploadId; } }

        string IPrintContext.AttachmentsOutputDirectory { get { return _request.AttachmentsOutputDirectory; } }
        string IPrintContext.InformationOutputDirectory { get { return _request.InformationOutputDirectory; } }

        public override void ReportProgress(string xmlReport)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Never assigned, so it keeps its default of false.
        /// </summary>
        public override bool WaitForCompletion { get; }

        public override void SetComplete()
        {
            throw new InvalidOperationException();
        }

        public override CancellationToken CancellationToken
        {
            get { return CancellationToken.None; }
        }
    }
}
