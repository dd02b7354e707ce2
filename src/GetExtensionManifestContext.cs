/*
 * Lets a driver answer a manifest request for another driver. It sees the target driver's id,
 * version and processors and may add or remove processors. Its capability flags are copied into
 * the response when it calls SetComplete. Progress forwarding to ReportProgress is wired
 * unconditionally, and cancellation uses a token source disposed with the context. The delegation
 * members pass straight through to an ExtensionOperationContext for the same operation id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriverWrapperContracts;
using Nordeno.Collections;
using Print3d;
using Print3d.Drivers;
using OperationContext = DriverWrapperContracts.OperationContext;

namespace DriverClrWrapper
{
	public sealed class GetExtensionManifestContext : Print3d.Drivers.GetExtensionManifestContext, IExtensionOperationContext, IOperation, IDelegatedOperationObserver, IDisposable
	{
		/// <summary>
		/// Built once per context; all five delegation members forward to it.
		/// </summary>
		private readonly IExtensionOperationContext _extensionOperationContext;
		private readonly GetExtensionManifestRequest _request;
		private readonly System.Threading.CancellationTokenSource _cts = new System.Threading.CancellationTokenSource();
		private readonly GetExtensionManifestResponse _response = new GetExtensionManifestResponse();

		public GetExtensionManifestContext(IExtensionWrapperContext extensionWrapperContext, GetExtensionManifestRequest request)
		{
			// Progress forwarding is wired regardless of the request here.
			_extensionOperationContext = new ExtensionOperationContext(extensionWrapperContext, request.OperationId) { ProgressChanged = ReportProgress };
			_request = request;
		}

		/// <summary>
		/// Called by the wrapper's using block after the driver returns.
		/// </summary>
		public void Dispose()
		{
			_cts.Dispose();
		}

		public override Guid TargetDriverId => _request.TargetDriverId;

		public override string TargetDriverVersion => _request.TargetDriverVersion;

		public override IEnumerable<ProcessorInformation> TargetDriverProcessors => _request.Processors;

		/// <summary>
		/// Example: with target processors A and B, adding A while removing A throws, and removing
		/// C throws; adding D and removing B passes. Both checks are skipped when
		/// removeProcessorIds is null, and each call replaces the values stored by the previous
		/// one.
		/// </summary>
		public override void UpdateProcessors(IEnumerable<ProcessorInformation> addProcessors, IEnumerable<Guid> removeProcessorIds)
		{
			if (removeProcessorIds != null)
			{
				if (addProcessors != null && addProcessors.Any(p => removeProcessorIds.Contains(p.Id)))
					throw new InvalidOperationException("Cannot add and remove the same processor.");
				if (!removeProcessorIds.All(id => TargetDriverProcessors.Any(p => p.Id == id)))
					throw new InvalidOperationException("Unexpected processor identifier.");
			}
			_response.AddedProcessors = addProcessors.GetNonEmptyOrNull();
			_response.RemovedProcessorIds = removeProcessorIds.GetNonEmptyOrNull();
		}

		public override bool WaitForCompletion => _request.WaitForCompletion;

		public override System.Threading.CancellationToken CancellationToken => _cts.Token;

		public override void ReportProgress(string xmlReport)
		{
			OperationContext.Current.NotifyProgressChanged(xmlReport);
		}

		public override void SetComplete()
		{
			// Flags are copied only here, so they must be set before SetComplete; later changes do
			// not reach the response.
			_response.CanControlResource = CanControlResource;
			_response.CanProcessRequest = CanProcessRequest;
			_response.Status = OperationStatus.Completed;
		}

		void IOperation.CancelAsync()
		{
			_cts.Cancel();
		}

		OperationResponse IOperation.Response => _response;

		System.Threading.Tasks.Task IExtensionOperationContext.DelegateControlResourceAsync(DelegateControlResourceParameters parameters)
		{
			return _extensionOperationContext.DelegateControlResourceAsync(parameters);
		}

		Print3d.Drivers.ControlResourceInputItem IExtensionOperationContext.CreateControlResourceInputItemFromFile(string fullPath, string name)
		{
			return _extensionOperationContext.CreateControlResourceInputItemFromFile(fullPath, name);
		}

		Print3d.Drivers.ControlResourceInputParameter IExtensionOperationContext.CreateControlResourceInputParameter(string name, string value)
		{
			return _extensionOperationContext.CreateControlResourceInputParameter(name, value);
		}

		System.Threading.Tasks.Task IExtensionOperationContext.DelegateProcessAsync(DelegateProcessParameters parameters)
		{
			return _extensionOperationContext.DelegateProcessAsync(parameters);
		}

		System.Threading.Tasks.Task<string> IExtensionOperationContext.DelegateProcessRequestAsync(DelegateProcessRequestParameters parameters)
		{
			return _extensionOperationContext.DelegateProcessRequestAsync(parameters);
		}

		void IDelegatedOperationObserver.NotifyProgressChanged(string report)
		{
			((IDelegatedOperationObserver)_extensionOperationContext).NotifyProgressChanged(report);
		}
	}
}
