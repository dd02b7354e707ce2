// Stand-in for a printer's driver plug-in: a plain sample that the wrapper loads by path and that
// does its work from each request's own input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Print3d;
using Print3d.Drivers;

namespace SampleDevice
{
    public sealed class SampleDriver : IDriver
    {
        public static readonly Guid PrintProcessorId = new Guid("8f2c1a64-5b0e-4d57-9a3e-1c6d2f7b4e01");
        public static readonly Guid ExtensionProcessorId = new Guid("3d7e9b12-c4a8-4f60-b1d5-6e2a8c9f0a02");

        private readonly IDriverContext _context;
        private readonly ConcurrentDictionary<string, string> _uploadFolders = new ConcurrentDictionary<string, string>();

        public SampleDriver(IDriverContext context)
        {
            _context = context;
        }

        public IEnumerable<ProcessorInformation> Processors => new[]
        {
            new ProcessorInformation { Id = PrintProcessorId },
            new ProcessorInformation { Id = ExtensionProcessorId }
        };

        public void ExecuteOperation(IOperationContext context)
        {
            string state = DeviceOperations.StateAfter(context);
            if (state != null)
            {
                _context.NotifyPropertiesChanged(new[] { new Property { Name = "State", Value = state } });
            }
            else switch (context)
            {
                case ControlResourceContext resource:
                    ControlResource(resource);
                    break;
                case CustomEventContext customEvent:
                    DeviceOperations.HandleCustomEvent(customEvent, (IEventFactory)_context);
                    break;
                case GetExtensionManifestContext manifest:
                    UpdateManifest(manifest);
                    break;
                case IUploadContext upload:
                    Upload(upload);
                    if (context is IProcessContext scheduledProcess)
                        Process(scheduledProcess);
                    break;
                case IProcessContext process:
                    Process(process);
                    break;
                case GetPrintInformationContext information:
                    File.WriteAllLines(Path.Combine(information.OutputDirectory, information.UploadId + ".txt"), UploadedFiles(information.UploadId).Select(Path.GetFileName));
                    break;
                case GetPrintAttachmentsContext attachments:
                    string[] files = UploadedFiles(attachments.UploadId);
                    foreach (string file in files)
                        File.Copy(file, Path.Combine(attachments.OutputDirectory, Path.GetFileName(file)), true);
                    attachments.Log = files.Length + " files copied";
                    break;
                case IPrintContext print:
                    Print(print);
                    break;
                case IProcessRequestContext processRequest:
                    Answer(processRequest);
                    break;
            }
            context.SetComplete();
        }

        /// <summary>
        /// Read answers each item's text and each parameter's value; Delegate has the host read the
        /// same resource through another plug-in.
        /// </summary>
        private static void ControlResource(ControlResourceContext context)
        {
            if (context.Action == "Read")
            {
                foreach (var item in context.InputItems)
                {
                    using (var reader = new StreamReader(item.GetStream()))
                        context.OutputProperties.Add(new Property { Name = item.Name, Value = reader.ReadToEnd() });
                    context.ReportProgress("<Progress>" + item.Name + "</Progress>");
                }
                foreach (var parameter in context.InputParameters)
                    context.OutputProperties.Add(new Property { Name = parameter.Name, Value = parameter.Value });
            }
            else if (context.Action == "Delegate")
            {
                var extension = (IExtensionOperationContext)context;
                var parameters = new DelegateControlResourceParameters
                {
                    Action = "Read",
                    InputItems = context.InputItems.Select(item => extension.CreateControlResourceInputItemFromFile(WriteToFolder(item, context.OutputDirectory), item.Name)).ToList(),
                    InputParameters = context.InputParameters.Select(p => extension.CreateControlResourceInputParameter(p.Name, p.Value)).ToList(),
                    OutputDirectory = context.OutputDirectory,
                    ResourceName = context.ResourceName,
                    CancellationToken = context.CancellationToken
                };
                extension.DelegateControlResourceAsync(parameters).GetAwaiter().GetResult();
                foreach (var property in parameters.OutputProperties ?? Enumerable.Empty<Property>())
                    context.OutputProperties.Add(property);
            }
            else
            {
                throw new NotSupportedOperationException("Unsupported action " + context.Action + ".");
            }
        }

        private static string WriteToFolder(ControlResourceInputItem item, string folder)
        {
            string path = Path.Combine(folder, item.Name);
            using (Stream input = item.GetStream())
            using (Stream output = File.Create(path))
                input.CopyTo(output);
            return path;
        }

        /// <summary>
        /// Adds its own processors that the target lacks and removes the target's others.
        /// </summary>
        private void UpdateManifest(GetExtensionManifestContext context)
        {
            var listed = context.TargetDriverProcessors.Select(p => p.Id).ToList();
            var own = Processors.ToList();
            context.UpdateProcessors(own.Where(p => !listed.Contains(p.Id)), listed.Where(id => own.All(p => p.Id != id)));
            context.CanControlResource = true;
            context.CanProcessRequest = true;
        }

        private void Upload(IUploadContext context)
        {
            string uploadId = Path.GetFileName(Path.TrimEndingDirectorySeparator(context.InputDirectory));
            if (!_uploadFolders.TryAdd(uploadId, context.InputDirectory))
                throw new AlreadyProcessedException(uploadId + " is already uploaded.");
            context.UploadId = uploadId;
        }

        private string[] UploadedFiles(string uploadId)
        {
            return Directory.GetFiles(_uploadFolders[uploadId]).OrderBy(f => f).ToArray();
        }

        /// <summary>
        /// Writes each input file upper-cased; work for the extension processor goes to the host
        /// for the print processor of another plug-in.
        /// </summary>
        private static void Process(IProcessContext context)
        {
            if (context.ProcessorIds.Contains(ExtensionProcessorId))
            {
                ((IExtensionOperationContext)context).DelegateProcessAsync(new DelegateProcessParameters
                {
                    InputDirectory = context.InputDirectory,
                    OutputDirectory = context.OutputDirectory,
                    ProcessorIds = new[] { PrintProcessorId },
                    ProgressUpdater = report => "delegated: " + report,
                    CancellationToken = context.CancellationToken
                }).GetAwaiter().GetResult();
            }
            else
            {
                foreach (string file in Directory.GetFiles(context.InputDirectory).OrderBy(f => f))
                {
                    string name = Path.GetFileName(file);
                    File.WriteAllText(Path.Combine(context.OutputDirectory, name), File.ReadAllText(file).ToUpperInvariant());
                    context.ReportProgress("<Progress>" + name + "</Progress>");
                }
            }
            context.ReleaseProcessors(context.ProcessorIds);
        }

        /// <summary>
        /// Tells the host both print details, then prints until the host aborts when it waits.
        /// </summary>
        private static void Print(IPrintContext context)
        {
            context.NotifyInformationStateChanged(new PrintInformationState { Complete = true, Log = "information of " + context.UploadId });
            context.NotifyAttachmentsStateChanged(new PrintAttachmentsState { Complete = true, Log = "attachments of " + context.UploadId });
            if (context.WaitForCompletion)
                context.CancellationToken.WaitHandle.WaitOne();
        }

        /// <summary>
        /// Answers a text upper-cased, or a text that starts with delegate: with what the host's
        /// other plug-in answers to the rest.
        /// </summary>
        private static void Answer(IProcessRequestContext context)
        {
            string text;
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding, false, 1024, true))
                text = reader.ReadToEnd();
            string answer = text.StartsWith("delegate:")
                ? ((IExtensionOperationContext)context).DelegateProcessRequestAsync(new DelegateProcessRequestParameters
                {
                    Request = text.Substring("delegate:".Length),
                    CancellationToken = context.CancellationToken
                }).GetAwaiter().GetResult()
                : text.ToUpperInvariant();
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.ContentEncoding = Encoding.UTF8;
        }
    }
}
