/*
 * Runs each print job end to end through the wrappers, the way the host calls them, against the
 * sample device loaded from its assembly path. The constructor creates two hosts, each with its
 * own driver wrapper. It links the first host to both wrappers as Source and Target and writes
 * a.txt ("alpha") and b.txt ("beta") into a fresh temporary folder. Each test then sends requests
 * through _host.Execute and checks three things: the responses, the files written under the
 * temporary folder, and the text lines that the hosts record. xUnit builds a new instance for
 * every test, so no state carries over between tests, and Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DriverClrWrapper;
using DriverWrapperContracts;
using Nordeno.CodeMaintenance;
using Print3d;
using PrintHost;
using SampleDevice;
using Xunit;

namespace DriverClrWrapper.Tests
{
	/// <summary>
	/// One test a job, through the wrappers as the host calls them, on the sample device loaded by
	/// path.
	/// </summary>
	public sealed class JobTests : IDisposable
	{
		/// <summary>
		/// The sample device assembly is expected next to the test binaries; RuleTests loads the
		/// same path.
		/// </summary>
		internal static readonly string DevicePath = Path.Combine(AppContext.BaseDirectory, "SampleDevice.dll");

		private readonly Host _host = new Host();
		/// <summary>
		/// The second host keeps its own Lines, so work that _driver delegates to _target can be
		/// checked apart from the first host's log.
		/// </summary>
		private readonly Host _targetHost = new Host();
		private readonly IDriverWrapper _driver;
		private readonly IDriverWrapper _target;
		/// <summary>
		/// Each instance gets a new uniquely named folder, and every input and output folder of a
		/// test is created inside it.
		/// </summary>
		private readonly string _work = Directory.CreateTempSubdirectory("wrapper-tests-").FullName;
		private readonly string _input;

		public JobTests()
		{
			_driver = new DriverWrapper(_host);
			_target = new DriverWrapper(_targetHost);
			// Setting Target to the second wrapper is what DelegatesThroughTheHostToAnotherPlugIn
			// relies on: it expects delegated work to show up in _targetHost.Lines.
			_host.Source = _driver;
			_host.Target = _target;
			// The target wrapper is loaded through its own host rather than Send, so any lines
			// from its load stay in _targetHost.
			Send(new LoadRequest { DriverPath = DevicePath });
			_targetHost.Execute(_target, new LoadRequest { DriverPath = DevicePath });
			// Files are listed sorted by path, so a.txt always comes before b.txt in every
			// expected order below.
			_input = Folder("input");
			File.WriteAllText(Path.Combine(_input, "a.txt"), "alpha");
			File.WriteAllText(Path.Combine(_input, "b.txt"), "beta");
		}

		public void Dispose()
		{
			Directory.Delete(_work, true);
		}

		private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_work, name)).FullName;

		/// <summary>
		/// When no plug-in is given, the request goes to the driver wrapper; the monitor tests pass
		/// their monitor wrapper instead.
		/// </summary>
		private OperationResponse Send(OperationRequest request, object plugIn = null) => _host.Execute(plugIn ?? _driver, request);

		/// <summary>
		/// Each pair holds a full path and a file name. The Read action names each output property
		/// after the item's name, which gives "a.txt=alpha" rather than a path.
		/// </summary>
		private KeyValuePair<string, string>[] InputItems => Directory.GetFiles(_input).OrderBy(f => f).Select(f => new KeyValuePair<string, string>(f, Path.GetFileName(f))).ToArray();

		/// <summary>
		/// The response is cast to ControlResourceResponse, so passing any other response type
		/// throws InvalidCastException instead of failing an assertion.
		/// </summary>
		private static string[] Properties(OperationResponse response) => ((ControlResourceResponse)response).OutputProperties.Select(p => p.Name + "=" + p.Value).ToArray();

		private IMonitorWrapper LoadMonitor()
		{
			// The monitor shares _host with the driver. This lets a print started through the
			// driver be found by the monitor, and lets monitor events land in the same Lines.
			IMonitorWrapper monitor = new MonitorWrapper(_host);
			Assert.Equal(OperationStatus.Completed, Send(new LoadRequest { MonitorPath = DevicePath }, monitor).Status);
			return monitor;
		}

		private Task<OperationResponse> StartWaitingPrint(int operationId)
		{
			// The print runs on the thread pool because, with WaitForCompletion set, the sample
			// driver blocks on the cancellation token's wait handle until the operation is
			// aborted.
			var print = Task.Run(() => Send(new PrintRequest { OperationId = operationId, UploadId = "job", WaitForCompletion = true }));
			// The driver sends both print details before it blocks, so two matching lines prove
			// the print is running. If they do not appear within 10 seconds, SpinUntil returns
			// false and the test fails.
			Assert.True(SpinWait.SpinUntil(() => _host.Lines.Count(l => l.StartsWith("print details of operation " + operationId + ":")) == 2, 10000));
			return print;
		}

		[Fact]
		public void LoadsAndUnloadsADriver()
		{
			// The order matches the array in SampleDriver.Processors: print first, then extension.
			Assert.Equal(new[] { SampleDriver.PrintProcessorId, SampleDriver.ExtensionProcessorId }, _driver.Processors.Select(p => p.Id));
			Assert.Equal(OperationStatus.Completed, Send(new UnloadRequest()).Status);
			// After unloading, the test expects reading Processors to throw
			// NullReferenceException.
			Assert.Throws<NullReferenceException>(() => _driver.Processors);
		}

		[Fact]
		public void RunsTheDeviceLifecycle()
		{
			// Each lifecycle request maps through StateAfter to a State property notification, so
			// four requests should give four lines in this order.
			OperationRequest[] requests = { new DeviceAddedRequest(), new AttachToDeviceRequest(), new DetachFromDeviceRequest(), new DeviceRemovalRequest() };
			Assert.All(requests, request => Assert.Equal(OperationStatus.Success, Send(request).Status));
			Assert.Equal(new[] { "property State = Added", "property State = Attached", "property State = Detached", "property State = Removed" }, _host.Lines);
		}

		[Fact]
		public void ControlsAResource()
		{
			// Item properties come first, in InputItems order, then the one parameter. Progress is
			// reported only for items, which is why the progress check below has two lines.
			var response = Send(new ControlResourceRequest { Action = "Read", InputItems = InputItems, InputParameters = new[] { new KeyValuePair<string, string>("text", "hi") } });
			Assert.Equal(new[] { "a.txt=alpha", "b.txt=beta", "text=hi" }, Properties(response));
			Assert.Equal(new[] { "progress: <Progress>a.txt</Progress>", "progress: <Progress>b.txt</Progress>" }, _host.Lines);
		}

		[Fact]
		public void AnswersCustomEventsAndForwardsThemThroughTheHost()
		{
			// "abc" is reversed byte by byte to "cba".
			var reversed = (CustomEventResponse)Send(new CustomEventRequest { EventId = "Reverse", InputData = Encoding.UTF8.GetBytes("abc") });
			Assert.Equal("cba", Encoding.UTF8.GetString(reversed.OutputData));
			// The driver raises a new event with id "Reverse" and input "xyz", and the host is
			// expected to have it answered as Reverse, giving "zyx".
			var forwarded = (CustomEventResponse)Send(new CustomEventRequest { EventId = "Forward:Reverse", InputData = Encoding.UTF8.GetBytes("xyz") });
			Assert.Equal("zyx", Encoding.UTF8.GetString(forwarded.OutputData));
			// Nothing answers "Unknown", so NotifyAsync returns false and the driver throws; the
			// test expects that exception to come out of Send.
			Assert.Throws<NotSupportedOperationException>(() => Send(new CustomEventRequest { EventId = "Forward:Unknown" }));
		}

		[Fact]
		public void AnswersTheExtensionManifest()
		{
			var other = Guid.NewGuid();
			// Worked case: the target lists {other, print} and the driver owns {print, extension}.
			// Owned but not listed gives added = {extension}; listed but not owned gives removed =
			// {other}.
			var response = (GetExtensionManifestResponse)Send(new GetExtensionManifestRequest
			{
				Processors = new[] { new ProcessorInformation { Id = other }, new ProcessorInformation { Id = SampleDriver.PrintProcessorId } }
			});
			Assert.Equal(new[] { SampleDriver.ExtensionProcessorId }, response.AddedProcessors.Select(p => p.Id));
			Assert.Equal(new[] { other }, response.RemovedProcessorIds);
			Assert.True(response.CanControlResource && response.CanProcessRequest);
			Assert.Equal(OperationStatus.Completed, response.Status);
		}

		[Fact]
		public void UploadsOnceAFolder()
		{
			// With UploadScheduled set, the driver's context is expected to be both an upload and
			// a process context. The driver therefore uploads first, then processes the same
			// folder.
			var scheduled = (ProcessResponse)Send(new ProcessRequest { InputDirectory = _input, OutputDirectory = Folder("out"), ProcessorIds = new[] { SampleDriver.PrintProcessorId }, UploadScheduled = true });
			// The upload id is the last segment of the input folder, "input".
			Assert.Equal("input", scheduled.UploadId);
			Assert.Equal("ALPHA", File.ReadAllText(Path.Combine(_work, "out", "a.txt")));
			// A different folder gets its own id, here "out".
			Assert.Equal("out", ((UploadResponse)Send(new UploadRequest { InputDirectory = Path.Combine(_work, "out") })).UploadId);
			// "input" is already in the driver's upload map, so a second upload of the same folder
			// throws.
			Assert.Throws<DriverWrapperContracts.AlreadyProcessedException>(() => Send(new UploadRequest { InputDirectory = _input }));
		}

		[Fact]
		public void ProcessesFiles()
		{
			var response = Send(new ProcessRequest { OperationId = 4, InputDirectory = _input, OutputDirectory = Folder("out"), ProcessorIds = new[] { SampleDriver.PrintProcessorId } });
			Assert.Equal(OperationStatus.Success, response.Status);
			Assert.Equal("BETA", File.ReadAllText(Path.Combine(_work, "out", "b.txt")));
			// Processing reports one progress line per file in sorted order, then releases the
			// requested processors; the host tags that release with operation id 4.
			Assert.Equal(new[] { "progress: <Progress>a.txt</Progress>", "progress: <Progress>b.txt</Progress>", "processors released by operation 4: " + SampleDriver.PrintProcessorId }, _host.Lines);
		}

		[Fact]
		public async Task PrintsUntilAborted()
		{
			var print = StartWaitingPrint(5);
			// Pause and resume are not awaited. The test expects each to log only a warning while
			// the print keeps waiting.
			_driver.PauseOperationAsync(5);
			_driver.ResumeOperationAsync(5);
			Assert.False(print.IsCompleted);
			// Aborting is expected to signal the print's cancellation token, which ends the
			// driver's wait and yields status Ended.
			_driver.AbortOperationAsync(5);
			Assert.Equal(OperationStatus.Ended, (await print).Status);
			Assert.Equal(new[]
			{
				"print details of operation 5: information, complete True, information of job",
				"print details of operation 5: attachments, complete True, attachments of job",
				"warning: Cannot pause the printing for job",
				"warning: Cannot resume the printing for job"
			}, _host.Lines);
		}

		[Fact]
		public void WritesPrintInformationAndAttachments()
		{
			// The upload must come first, because both later requests look up the folder that was
			// stored under "input".
			Send(new UploadRequest { InputDirectory = _input });
			// Information is one line per uploaded file name, sorted, written to "input.txt" in
			// the output folder.
			Assert.Equal(OperationStatus.Completed, Send(new GetPrintInformationRequest { UploadId = "input", OutputDirectory = Folder("information") }).Status);
			Assert.Equal(new[] { "a.txt", "b.txt" }, File.ReadAllLines(Path.Combine(_work, "information", "input.txt")));
			var attachments = (GetPrintAttachmentsResponse)Send(new GetPrintAttachmentsRequest { UploadId = "input", OutputDirectory = Folder("attachments") });
			// The Log counts the copied files: 2 for a.txt and b.txt.
			Assert.Equal("2 files copied", attachments.Log);
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(_work, "attachments", "a.txt")));
		}

		[Fact]
		public void AnswersAProcessRequest()
		{
			var response = (ProcessRequestResponse)Send(new ProcessRequestRequest { Data = "grüße" });
			// ToUpperInvariant leaves ß as it is, so "grüße" becomes "GRÜßE". The driver writes
			// UTF-8 bytes and sets ContentEncoding, and RuleTests shows that output without an
			// encoding is refused.
			Assert.Equal("GRÜßE", response.Data);
			Assert.Equal(OperationStatus.Success, response.Status);
		}

		[Fact]
		public void DelegatesThroughTheHostToAnotherPlugIn()
		{
			// Delegate writes each item as a file into "copies", then has the target read those
			// files. The properties should therefore equal those of a direct Read.
			var resource = Send(new ControlResourceRequest { Action = "Delegate", InputItems = InputItems, InputParameters = new[] { new KeyValuePair<string, string>("text", "hi") }, OutputDirectory = Folder("copies") });
			Assert.Equal(new[] { "a.txt=alpha", "b.txt=beta", "text=hi" }, Properties(resource));

			// Because the extension processor id is requested, the driver hands the job to the
			// target for the print processor alone. The target upper-cases the files into the same
			// output folder.
			Send(new ProcessRequest { OperationId = 8, InputDirectory = _input, OutputDirectory = Folder("out"), ProcessorIds = new[] { SampleDriver.PrintProcessorId, SampleDriver.ExtensionProcessorId } });
			Assert.Equal("ALPHA", File.ReadAllText(Path.Combine(_work, "out", "a.txt")));
			// ProgressUpdater prefixes "delegated: " to each report from the target, and the
			// prefixed report reaches _host.
			Assert.Contains("progress: delegated: <Progress>a.txt</Progress>", _host.Lines);
			// The target logs only its release of the print processor, and that line carries
			// operation id 8 of the delegating request.
			Assert.Equal(new[] { "processors released by operation 8: " + SampleDriver.PrintProcessorId }, _targetHost.Lines);

			// After "delegate:" is stripped, "hi" goes to the target, which answers it
			// upper-cased.
			Assert.Equal("HI", ((ProcessRequestResponse)Send(new ProcessRequestRequest { Data = "delegate:hi" })).Data);
		}

		[Fact]
		public async Task RefusesARunningOperationIdAndUnknownRequests()
		{
			var print = StartWaitingPrint(6);
			// While print 6 is still waiting, another request with the same operation id is
			// refused.
			var error = Assert.Throws<LogicErrorException>(() => Send(new UploadRequest { OperationId = 6, InputDirectory = _input }));
			Assert.Contains("already executing", error.Message);
			_driver.AbortOperationAsync(6);
			await print;
			// Once the print is aborted and finished, id 6 can be used again.
			Assert.Equal("input", ((UploadResponse)Send(new UploadRequest { OperationId = 6, InputDirectory = _input })).UploadId);
			// A bare OperationRequest is not a known request type and is expected to be refused.
			Assert.Throws<LogicErrorException>(() => Send(new OperationRequest()));
		}

		[Fact]
		public void RunsAMonitor()
		{
			IMonitorWrapper monitor = LoadMonitor();
			Assert.Equal(OperationStatus.Success, Send(new AttachToDeviceRequest(), monitor).Status);
			// The monitor raises DeviceStateChanged with an XML report, and the host is expected
			// to log it.
			Assert.Equal(new[] { "device state: <DeviceState>Attached</DeviceState>" }, _host.Lines);
			// The test expects the monitor wrapper to refuse an upload with NotSupportedException.
			Assert.Throws<NotSupportedException>(() => Send(new UploadRequest(), monitor));
			Assert.Equal(OperationStatus.Completed, Send(new UnloadRequest(), monitor).Status);
		}

		[Fact]
		public void TellsThePrintStatusThroughAMonitor()
		{
			IMonitorWrapper monitor = LoadMonitor();
			// Without WaitForCompletion the print returns at once. The host is expected to keep a
			// print context for "job" that the monitor's TryGetPrintContext then finds.
			Send(new PrintRequest { UploadId = "job" });
			var response = Send(new ControlResourceRequest
			{
				Action = "PrintStatus",
				InputParameters = new[] { new KeyValuePair<string, string>("UploadId", "job"), new KeyValuePair<string, string>("UploadId", "other") }
			}, monitor);
			// Only "job" has a print context; "other" is answered "unknown".
			Assert.Equal(new[] { "job=printing", "other=unknown" }, Properties(response));
			// The monitor's notification on job's context is logged by upload id, not by operation
			// id.
			Assert.Equal("print details of upload job: information, complete False, printing job", _host.Lines.Last());
			// An empty UploadId is expected to raise ArgumentException.
			Assert.Throws<ArgumentException>(() => Send(new ControlResourceRequest { Action = "PrintStatus", InputParameters = new[] { new KeyValuePair<string, string>("UploadId", "") } }, monitor));
		}
	}
}
