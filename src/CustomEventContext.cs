/*
 * Exposes a custom event request to the driver. The event id and input bytes come from the
 * request, while output bytes, completion status and cancellation flow back through the response
 * and a private token source.
 */
using System.IO;
using System.Threading;
using DriverWrapperContracts;
using Print3d.Drivers;
using OperationContext = DriverWrapperContracts.OperationContext;

namespace DriverClrWrapper
{
	internal sealed class CustomEventContext : Print3d.Drivers.CustomEventContext, IOperation
	{
		private readonly CustomEventRequest _request;
		private readonly CustomEventResponse _response = new CustomEventResponse();
		private readonly CancellationTokenSource _cts = new CancellationTokenSource();

		public CustomEventContext(CustomEventRequest request)
		{
			_request = request;
		}

		public override CancellationToken CancellationToken => _cts.Token;

		public override bool WaitForCompletion => _request.WaitForCompletion;

		public override void ReportProgress(string xmlReport)
		{
			OperationContext.Current.NotifyProgressChanged(xmlReport);
		}

		public override void SetComplete()
		{
			_response.Status = OperationStatus.Completed;
		}

		OperationResponse IOperation.Response => _response;

		void IOperation.CancelAsync()
		{
			_cts.Cancel();
		}

		public override string EventId => _request.EventId;

		public override Stream GetInputData()
		{
			// No input yields null instead of an empty stream; otherwise the result is a
			// non-writable stream over the request's byte array.
			if (_request.InputData == null)
				return null;
			return new MemoryStream(_request.InputData, false);
		}

		public override void SetOutputData(Stream stream)
		{
			// The whole stream is read into the response; passing null clears any earlier output.
			_response.OutputData = stream != null ? Nordeno.IO.StreamHelper.ReadAllBytes(stream) : null;
		}
	}
}
