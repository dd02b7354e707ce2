/*
 * Checks the rules that the job tests depend on. Some are reached by sending requests through a
 * driver wrapper loaded with the sample device; others by building the wrapper's context and event
 * classes directly on the host and calling them. The rules cover how manifest changes are checked
 * and stored, that process-request output needs an encoding, that an event is raised once, how
 * delegation and progress inputs are checked, that print contexts are reused, and which context
 * may notify properties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DriverWrapperContracts;
using Print3d;
using Print3d.Drivers;
using PrintHost;
using Xunit;
using ProcessRequestRequest = DriverWrapperContracts.ProcessRequestRequest;
using ProcessRequestResponse = DriverWrapperContracts.ProcessRequestResponse;

namespace DriverClrWrapper.Tests
{
	/// <summary>
	/// The rules that the jobs rest on, through the wrapper where it reaches them, else on the
	/// wrapper's own classes.
	/// </summary>
	public sealed class RuleTests
	{
		private readonly Host _host = new Host();
		private readonly IDriverWrapper _driver;

		public RuleTests()
		{
			_driver = new DriverWrapper(_host);
			// NoOutputPropertiesAnswersNull and OnePrintContextPerUploadId send their requests to
			// this loaded driver.
			_host.Execute(_driver, new LoadRequest { DriverPath = JobTests.DevicePath });
		}

		[Fact]
		public void UpdateProcessorsChecksRemovalsAndStoresEmptyListsAsNull()
		{
			var listed = new ProcessorInformation { Id = Guid.NewGuid() };
			var context = new GetExtensionManifestContext(_host, new GetExtensionManifestRequest { Processors = new[] { listed } });
			// Removing an id while also adding the same processor is refused.
			Assert.Throws<InvalidOperationException>(() => context.UpdateProcessors(new[] { listed }, new[] { listed.Id }));
			// Removing an id that the target does not list is refused.
			Assert.Throws<InvalidOperationException>(() => context.UpdateProcessors(null, new[] { Guid.NewGuid() }));
			// Empty lists are accepted, but the response stores them as null.
			context.UpdateProcessors(new ProcessorInformation[0], new Guid[0]);
			var response = (GetExtensionManifestResponse)((IOperation)context).Response;
			Assert.Null(response.AddedProcessors);
			Assert.Null(response.RemovedProcessorIds);
		}

		[Fact]
		public void ProcessRequestOutputNeedsAnEncoding()
		{
			var context = new ProcessRequestContext(_host, new ProcessRequestRequest { Data = "text" });
			var driverContext = (IProcessRequestContext)context;
			// Completing with nothing written leaves Data null.
			context.SetComplete();
			Assert.Null(((ProcessRequestResponse)((IOperation)context).Response).Data);
			driverContext.Response.OutputStream.WriteByte(65);
			// After one byte is written with no ContentEncoding set, completing throws, because
			// the bytes cannot be turned into text.
			Assert.Throws<NotSupportedException>(() => context.SetComplete());
		}

		[Fact]
		public async Task AnEventIsNotifiedOnce()
		{
			var customEvent = new CustomEvent(_host);
			customEvent.EventId = "Unknown";
			// No output exists until the event has been notified.
			Assert.Throws<InvalidOperationException>(() => customEvent.GetOutputData());
			// With nothing answering "Unknown", NotifyAsync returns false.
			Assert.False(await customEvent.NotifyAsync(CancellationToken.None));
			// Once notified, the event is fixed: its id cannot change and a second notify throws.
			Assert.Throws<InvalidOperationException>(() => customEvent.EventId = "Other");
			await Assert.ThrowsAsync<InvalidOperationException>(() => customEvent.NotifyAsync(CancellationToken.None));
		}

		[Fact]
		public async Task DelegationRefusesParametersThatHoldOutput()
		{
			IExtensionOperationContext context = new ExtensionOperationContext(_host, 1);
			// Parameters must arrive without OutputProperties, because the delegation fills them
			// in; the sample driver reads them afterwards with a fallback for null.
			var parameters = new DelegateControlResourceParameters { OutputProperties = new List<Print3d.Drivers.Property>() };
			await Assert.ThrowsAsync<InvalidOperationException>(() => context.DelegateControlResourceAsync(parameters));
		}

		[Fact]
		public void ProcessContextDropsDisabledProgressAndEmptyReleases()
		{
			var context = new ProcessContext(_host, new ProcessRequest { ProgressDisabled = true });
			// With no operation running, a report that were passed on would throw.
			context.ReportProgress("dropped");
			((IProcessContext)context).ReleaseProcessors(new Guid[0]);
			Assert.Empty(_host.Lines);
			// An empty release is dropped silently, but null is refused.
			Assert.Throws<ArgumentNullException>(() => ((IProcessContext)context).ReleaseProcessors(null));
		}

		[Fact]
		public void NoOutputPropertiesAnswersNull()
		{
			// A Read with no items or parameters adds no properties, and the response then carries
			// null rather than an empty list.
			var response = (ControlResourceResponse)_host.Execute(_driver, new ControlResourceRequest { Action = "Read" });
			Assert.Null(response.OutputProperties);
		}

		[Fact]
		public void OnePrintContextPerUploadId()
		{
			_host.Execute(_driver, new PrintRequest { UploadId = "job" });
			var provider = new PrintContextProvider(_host);
			var context = provider.TryGetPrintContext("job");
			Assert.NotNull(context);
			// A second provider on the same host returns the very same context for "job", both
			// times.
			Assert.Same(context, provider.TryGetPrintContext("job"));
		}

		[Fact]
		public void OnlyADriverNotifiesProperties()
		{
			Assert.Throws<ArgumentNullException>(() => ((IDriverContext)new DriverContext(_host)).NotifyPropertiesChanged(null));
			// A monitor context refuses property notifications even for an empty array, whereas a
			// driver context only refuses null.
			Assert.Throws<NotSupportedException>(() => ((IDriverContext)new MonitorContext(_host)).NotifyPropertiesChanged(new Print3d.Drivers.Property[0]));
		}
	}
}
