/*
 * Runs a console walk-through that loads one sample device assembly into two driver wrappers and a
 * monitor wrapper, each bound to a Host that records what the plug-ins tell it, and then sends a
 * fixed sequence of requests from load through attach, work, print, detach and unload. Every
 * request goes through Send, which gives it an operation id from the shared counter, runs it with
 * Host.Execute, prints the response as JSON and then prints the lines each registered host has
 * added since the last call. The upload response's id feeds the later print, status, information
 * and attachment requests. PrintUntilAborted runs a print that waits for completion on a pool
 * thread and pauses, resumes and aborts it once the host has recorded its state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DriverClrWrapper;
using DriverWrapperContracts;
using Print3d;
using PrintHost;
using SampleDevice;

namespace Example
{
	/// <summary>
	/// Does the host's part: loads the sample device into a driver wrapper, a monitor wrapper and a
	/// second driver wrapper that takes delegated work, then sends each request kind once on the
	/// given folder and text.
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// Enums are written by name, and byte arrays are written as UTF-8 text instead of the
		/// serializer's default base64.
		/// </summary>
		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
		{
			Converters = { new JsonStringEnumConverter(), new TextConverter() }
		};

		/// <summary>
		/// Shared by the main thread and the print task through Interlocked, so ids stay distinct;
		/// the first id is 1, and 0 means not yet assigned.
		/// </summary>
		private static int _lastOperationId;
		/// <summary>
		/// For each host, how many of its lines have been printed so far; only hosts registered
		/// here are printed by Send. This dictionary is also Send's lock.
		/// </summary>
		private static readonly Dictionary<Host, int> _linesShown = new Dictionary<Host, int>();

		private static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: dotnet run --project example -- <folder> <text>");
				return 2;
			}
			string folder = Path.GetFullPath(args[0]);
			string text = args[1];
			// A new uniquely named folder under the temp directory; every output folder goes under
			// it, and it is left in place for inspection.
			string work = Directory.CreateTempSubdirectory("driver-wrapper-").FullName;
			// CreateDirectory also returns an existing folder, so asking twice for the same name
			// gives the same path.
			string Folder(string name) => Directory.CreateDirectory(Path.Combine(work, name)).FullName;
			string devicePath = Path.Combine(AppContext.BaseDirectory, "SampleDevice.dll");

			var host = new Host();
			var targetHost = new Host();
			IDriverWrapper driver = new DriverWrapper(host);
			IMonitorWrapper monitor = new MonitorWrapper(host);
			IDriverWrapper target = new DriverWrapper(targetHost);
			// With Target set, this host runs delegated operations and events on the second
			// wrapper, and delegated progress returns through Source unless the request disables
			// progress.
			host.Source = driver;
			host.Target = target;
			_linesShown[host] = 0;
			_linesShown[targetHost] = 0;

			// Only the folder's top-level files, sorted by path for a stable order; the key is the
			// full path and the value is the file name, so an empty folder gives an empty array.
			var items = Directory.GetFiles(folder).OrderBy(f => f).Select(f => new KeyValuePair<string, string>(f, Path.GetFileName(f))).ToArray();
			var parameters = new[] { new KeyValuePair<string, string>("text", text) };

			Send(host, driver, new LoadRequest { DriverPath = devicePath });
			Send(host, monitor, new LoadRequest { MonitorPath = devicePath });
			Send(targetHost, target, new LoadRequest { DriverPath = devicePath });
			Console.WriteLine("processors: " + string.Join(", ", driver.Processors.Select(p => p.Id)));
			Send(host, driver, new DeviceAddedRequest());
			Send(host, monitor, new DeviceAddedRequest());
			Send(host, driver, new AttachToDeviceRequest());
			Send(host, monitor, new AttachToDeviceRequest());
			Send(host, driver, new ControlResourceRequest { Action = "Read", ResourceName = "files", InputItems = items, InputParameters = parameters });
			Send(host, driver, new ControlResourceRequest { Action = "Delegate", ResourceName = "files", InputItems = items, InputParameters = parameters, OutputDirectory = Folder("delegated-read") });
			Send(host, driver, new CustomEventRequest { EventId = "Reverse", InputData = Encoding.UTF8.GetBytes(text) });
			Send(host, monitor, new CustomEventRequest { EventId = "Forward:Reverse", InputData = Encoding.UTF8.GetBytes(text) });
			Send(host, driver, new GetExtensionManifestRequest { TargetDriverId = Guid.NewGuid(), TargetDriverVersion = "1.0", Processors = new[] { new ProcessorInformation { Id = Guid.NewGuid() } } });
			// Send returns null when the request throws, and that null passes the cast; any other
			// response type would throw InvalidCastException here, outside Send.
			var upload = (UploadResponse)Send(host, driver, new UploadRequest { InputDirectory = folder });
			string processed = Folder("processed");
			Send(host, driver, new ProcessRequest { InputDirectory = folder, OutputDirectory = processed, ProcessorIds = new[] { SampleDriver.PrintProcessorId, SampleDriver.ExtensionProcessorId } });
			// Reads the first process's output folder.
			Send(host, driver, new ProcessRequest { InputDirectory = processed, OutputDirectory = Folder("reprocessed"), ProcessorIds = new[] { SampleDriver.PrintProcessorId }, UploadScheduled = true });
			string uploadId = upload?.UploadId;
			// Host.Execute stores this request under its upload id, and the monitor's PrintStatus
			// control looks it up there; a null upload id makes that store throw, which Send
			// catches and prints.
			Send(host, driver, new PrintRequest { UploadId = uploadId });
			Send(host, monitor, new ControlResourceRequest { Action = "PrintStatus", InputParameters = new[] { new KeyValuePair<string, string>("UploadId", uploadId) } });
			Send(host, driver, new GetPrintInformationRequest { UploadId = uploadId, OutputDirectory = Folder("information") });
			Send(host, driver, new GetPrintAttachmentsRequest { UploadId = uploadId, OutputDirectory = Folder("attachments") });
			Send(host, driver, new ProcessRequestRequest { Data = text });
			Send(host, driver, new ProcessRequestRequest { Data = "delegate:" + text });
			PrintUntilAborted(host, driver, uploadId);
			Send(host, driver, new DetachFromDeviceRequest());
			Send(host, monitor, new DetachFromDeviceRequest());
			Send(host, driver, new DeviceRemovalRequest());
			Send(host, monitor, new DeviceRemovalRequest());
			Send(host, driver, new UnloadRequest());
			Send(host, monitor, new UnloadRequest());
			Send(targetHost, target, new UnloadRequest());
			Console.WriteLine("files written under " + work);
			return 0;
		}

		/// <summary>
		/// A print that waits for completion runs until the host aborts it; once the host is told
		/// its state, it is paused, resumed and aborted.
		/// </summary>
		private static void PrintUntilAborted(Host host, IDriverWrapper driver, string uploadId)
		{
			// The id is fixed before sending so that pause, resume and abort can name the running
			// operation.
			var request = new PrintRequest { OperationId = Interlocked.Increment(ref _lastOperationId), UploadId = uploadId, WaitForCompletion = true };
			// Runs on the pool because Send blocks until the waiting print returns.
			Task<OperationResponse> print = Task.Run(() => Send(host, driver, request));
			// The prefix that Host writes when the driver reports print details for this
			// operation.
			string told = "print details of operation " + request.OperationId + ":";
			// Host.Lines is a fresh copy on each check; after ten seconds a note is printed and
			// the calls below go ahead anyway.
			if (!SpinWait.SpinUntil(() => print.IsCompleted || host.Lines.Any(l => l.StartsWith(told)), TimeSpan.FromSeconds(10)))
				Console.WriteLine("the host was not told the print's state");
			driver.PauseOperationAsync(request.OperationId);
			driver.ResumeOperationAsync(request.OperationId);
			driver.AbortOperationAsync(request.OperationId);
			// Blocks so that the print's output comes before detach.
			print.Wait();
		}

		/// <summary>
		/// Sends one request as the host does and prints its kind, the response and the hosts' new
		/// lines; a request that throws prints the exception and the run goes on.
		/// </summary>
		private static OperationResponse Send(Host host, object plugIn, OperationRequest request)
		{
			// An id set by the caller, as in PrintUntilAborted, is kept.
			if (request.OperationId == 0)
				request.OperationId = Interlocked.Increment(ref _lastOperationId);
			OperationResponse response = null;
			string outcome;
			try
			{
				response = host.Execute(plugIn, request);
				// Serializing by the runtime type keeps the derived response's properties; a null
				// response throws here and is caught as an exception.
				outcome = JsonSerializer.Serialize(response, response.GetType(), JsonOptions);
			}
			catch (Exception e)
			{
				outcome = e.GetType().FullName + ": " + e.Message;
			}
			// Keeps one request's outcome line and the new host lines together.
			lock (_linesShown)
			{
				Console.WriteLine($"{request.GetType().Name} {request.OperationId} to {plugIn.GetType().Name}: {outcome}");
				// The loop writes to the dictionary, so it runs over a copy of the keys.
				foreach (Host each in _linesShown.Keys.ToList())
				{
					string[] lines = each.Lines;
					foreach (string line in lines.Skip(_linesShown[each]))
						Console.WriteLine((each == host ? "  host: " : "  other host: ") + line);
					// Example: 3 lines already shown and 5 in the snapshot prints the last 2 and
					// stores 5; lines added after the snapshot wait for the next Send.
					_linesShown[each] = lines.Length;
				}
			}
			return response;
		}

		/// <summary>
		/// Shows event data as the UTF-8 text it carries here.
		/// </summary>
		private sealed class TextConverter : JsonConverter<byte[]>
		{
			public override byte[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
			{
				return Encoding.UTF8.GetBytes(reader.GetString());
			}

			/// <summary>
			/// Invalid UTF-8 becomes replacement characters, so the text is for display only; the
			/// serializer writes a null array itself without calling this.
			/// </summary>
			public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
			{
				writer.WriteStringValue(Encoding.UTF8.GetString(value));
			}
		}
	}
}
