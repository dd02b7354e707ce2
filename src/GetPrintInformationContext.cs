/*
 * Exposes a print-information request for an upload to the driver, giving it the upload id and
 * output directory. The driver's completion call sets the response status, and cancellation from
 * the wrapper trips a token source that is disposed with the context.
 */
using System;
using System.Threading;
using DriverWrapperContracts;
using Print3d.Drivers;
using OperationContext = DriverWrapperContracts.OperationContext;

namespace DriverClrWrapper
{
	public sealed class GetPrintInformationContext : Print3d.Drivers.GetPrintInformationContext, IOperation, IDisposable
	{
		private readonly GetPrintInformationRequest _request;
		private readonly CancellationTokenSource _cts = new CancellationTokenSource();
		private readonly GetPrintInformationResponse _response = new GetPrintInformationResponse();

		public GetPrintInformationContext(GetPrintInformationRequest request)
		{
			_request = request;
		}

		public void Dispose()
		{
			_cts.Dispose();
		}

		public override bool WaitForCompletion => _request.WaitForCompletion;

		public override CancellationToken CancellationToken => _cts.Token;

		public override void ReportProgress(string xmlReport)
		{
			OperationContext.Current.NotifyProgressChanged(xmlReport);
		}

		/// <summary>
		/// Only the status is filled in; the response carries nothing else from this context.
		/// </summary>
		public override void SetComplete()
		{
			_response.Status = OperationStatus.Completed;
		}

		void IOperation.CancelAsync()
		{
			_cts.Cancel();
		}

		OperationResponse IOperation.Response => _response;

		public override string OutputDirectory => _request.OutputDirectory;

		public override string UploadId => _request.UploadId;
	}
}
