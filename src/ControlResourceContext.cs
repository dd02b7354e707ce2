/*
 * Adapts a ControlResourceRequest to the driver's control-resource API. The request's action,
 * resource name, items and parameters are exposed as read-only views. Output properties the driver
 * adds go into a list and are copied into the response whenever the wrapper reads
 * IOperation.Response. Cancellation runs through a private token source, and progress goes to the
 * current contract operation context. Delegation calls pass straight to an
 * ExtensionOperationContext for the same operation id, whose progress callback is hooked to
 * ReportProgress unless the request disables progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DriverWrapperContracts;
using Nordeno.CodeMaintenance;
using Print3d;
using Print3d.Drivers;
using Property = Print3d.Drivers.Property;
using OperationContext = DriverWrapperContracts.OperationContext;

namespace DriverClrWrapper
{
	internal sealed class ControlResourceContext : Print3d.Drivers.ControlResourceContext, IExtensionOperationContext, IOperation, IDelegatedOperationObserver
	{
		/// <summary>
		/// Null when built with the single-argument constructor, so the delegation members need the
		/// two-argument one.
		/// </summary>
		private readonly ExtensionOperationContext _extensionOperationContext;
		private readonly ControlResourceRequest _request;
		/// <summary>
		/// Filled in by SetComplete and by the Response getter, then returned to the wrapper after
		/// the driver finishes.
		/// </summary>
		private readonly ControlResourceResponse _response = new ControlResourceResponse();
		private readonly CancellationTokenSource _cts = new CancellationTokenSource();

		public ControlResourceContext(ControlResourceRequest request)
		{
			_request = request;
			OutputProperties = new List<Property>();
		}

		public ControlResourceContext(IExtensionWrapperContext extensionWrapperContext, ControlResourceRequest request)
			: this(request)
		{
			_extensionOperationContext = new ExtensionOperationContext(extensionWrapperContext, request.OperationId);
			// Without this hook, progress from delegated operations is not forwarded through
			// ReportProgress.
			if (!request.ProgressDisabled)
				_extensionOperationContext.ProgressChanged = ReportProgress;
		}

		public override string Action => _request.Action;

		public override CancellationToken CancellationToken => _cts.Token;

		/// <summary>
		/// Each entry's key becomes the file path and its value the name. A null collection yields
		/// an empty sequence, and every enumeration builds new item objects.
		/// </summary>
		public override IEnumerable<Print3d.Drivers.ControlResourceInputItem> InputItems => _request.InputItems?.Select(i => new DriverClrWrapper.ControlResourceInputItem(i.Key, i.Value)) ?? Enumerable.Empty<ControlResourceInputItem>();

		public override IEnumerable<Print3d.Drivers.ControlResourceInputParameter> InputParameters => _request.InputParameters?.Select(p => new DriverClrWrapper.ControlResourceInputParameter(p.Key, p.Value)) ?? Enumerable.Empty<Print3d.Drivers.ControlResourceInputParameter>();

		public override string OutputDirectory => _request.OutputDirectory;

		public override ICollection<Property> OutputProperties { get; }

		public override string ResourceName => _request.ResourceName;

		public override bool WaitForCompletion => _request.WaitForCompletion;

		public override void ReportProgress(string xmlReport)
		{
			OperationContext.Current.NotifyProgressChanged(xmlReport);
		}

		public override void SetComplete()
		{
			_response.Status = OperationStatus.Completed;
		}

		OperationResponse IOperation.Response
		{
			get
			{
				// Rebuilt on every read. With two properties added, the response gets a
				// two-element array; with none, it gets null rather than an empty array.
				if (OutputProperties.Any())
					_response.OutputProperties = OutputProperties.Select(property => new DriverWrapperContracts.Property { Name = property.Name, Value = property.Value }).ToArray();
				else
					_response.OutputProperties = null;
				return _response;
			}
		}

		void IOperation.CancelAsync()
		{
			_cts.Cancel();
		}

		Task IExtensionOperationContext.DelegateControlResourceAsync(DelegateControlResourceParameters parameters)
		{
			return ((IExtensionOperationContext)_extensionOperationContext).DelegateControlResourceAsync(parameters);
		}

		Print3d.Drivers.ControlResourceInputItem IExtensionOperationContext.CreateControlResourceInputItemFromFile(string fullPath, string name)
		{
			return ((IExtensionOperationContext)_extensionOperationContext).CreateControlResourceInputItemFromFile(fullPath, name);
		}

		Print3d.Drivers.ControlResourceInputParameter IExtensionOperationContext.CreateControlResourceInputParameter(string name, string value)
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
	}
}
