/*
 * Exposes an attachments request for an upload to the driver. The upload id and output directory
 * come from the request, while the log text and completion status the driver sets are written
 * straight into the response returned to the wrapper.
 */
using System;
using System.Threading;
using DriverWrapperContracts;
using Print3d.Drivers;
using OperationContext = DriverWrapperContracts.OperationContext;

namespace DriverClrWrapper
{
	public sealed class GetPrintAttachmentsContext : Print3d.Drivers.GetPrintAttachmentsContext, IOperation, IDisposable
	{
		private readonly GetPrintAttachmentsRequest _request;
		private readonly CancellationTokenSource _cts = new CancellationTokenSource();
		private readonly GetPrintAttachmentsResponse _response = new GetPrintAttachmentsResponse();

		public GetPrintAttachmentsContext(GetPrintAttachmentsRequest request)
		{
			_request = request;
		}

		/// <summary>
		/// Runs when the wrapper's using block ends.
		/// </summary>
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

		public override void SetComplete()
		{
			_response.Status = OperationStatus.Completed;
		}

		void IOperation.CancelAsync()
		{
			_cts.Cancel();
		}

		OperationResponse IOperation.Response => _response;

		/// <summary>
		/// Reads and writes go directly to the response, so the last value set is what the wrapper
		/// returns.
		/// </summary>
		public override string Log { get => _response.Log; set => _response.Log = value; }

		public override string OutputDirectory => _request.OutputDirectory;

		public override string UploadId => _request.UploadId;
	}
}
