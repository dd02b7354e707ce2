// Stand-in for the driver SDK (namespace Print3d.Drivers), the types a driver or monitor plug-in
// sees, which can't be had here: only the members that the wrapper and the sample device call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Print3d;

namespace Print3d.Drivers
{
    public interface IOperationContext
    {
        CancellationToken CancellationToken { get; }
        bool WaitForCompletion { get; }
        void ReportProgress(string xmlReport);
        void SetComplete();
    }

    public abstract class OperationContext : IOperationContext
    {
        public abstract CancellationToken CancellationToken { get; }
        public abstract bool WaitForCompletion { get; }
        public abstract void ReportProgress(string xmlReport);
        public abstract void SetComplete();
    }

    public interface IDriver
    {
        IEnumerable<ProcessorInformation> Processors { get; }
        void ExecuteOperation(IOperationContext context);
    }

    public class DeviceStateChangedEventArgs : EventArgs
    {
        public string XmlReport { get; set; }
    }

    public interface IMonitor
    {
        event EventHandler<DeviceStateChangedEventArgs> DeviceStateChanged;
        void ExecuteOperation(IOperationContext context);
    }

    public interface IDriverContext
    {
        Version ApiVersion { get; }
        Guid DeviceId { get; }
        Guid DeviceModelId { get; }
        LogBase Log { get; }
        IPrintContext TryGetPrintContext(string uploadId);
        void NotifyPropertiesChanged(IEnumerable<Property> properties);
    }

    public interface IEventFactory
    {
        Event CreateEvent(Type eventType);
    }

    public interface IDeviceAddedContext : IOperationContext { }

    public interface IAttachToDeviceContext : IOperationContext { }

    public interface IDetachFromDeviceContext : IOperationContext { }

    public interface IDeviceRemovalContext : IOperationContext { }

    public abstract class ControlResourceContext : OperationContext
    {
        public abstract string Action { get; }
        public abstract IEnumerable<ControlResourceInputItem> InputItems { get; }
        public abstract IEnumerable<ControlResourceInputParameter> InputParameters { get; }
        public abstract string OutputDirectory { get; }
        public abstract ICollection<Property> OutputProperties { get; }
        public abstract string ResourceName { get; }
    }

    public abstract class CustomEventContext : OperationContext
    {
        public abstract string EventId { get; }
        public abstract Stream GetInputData();
        public abstract void SetOutputData(Stream stream);
    }

    public abstract class GetExtensionManifestContext : OperationContext
    {
        public abstract Guid TargetDriverId { get; }
        public abstract string TargetDriverVersion { get; }
        public abstract IEnumerable<ProcessorInformation> TargetDriverProcessors { get; }
        public abstract void UpdateProcessors(IEnumerable<ProcessorInformation> addProcessors, IEnumerable<Guid> removeProcessorIds);
        public bool CanControlResource { get; set; }
        public bool CanProcessRequest { get; set; }
    }

    public abstract class GetPrintAttachmentsContext : OperationContext
    {
        public abstract string Log { get; set; }
        public abstract string OutputDirectory { get; }
        public abstract string UploadId { get; }
    }

    public abstract class GetPrintInformationContext : OperationContext
    {
        public abstract string OutputDirectory { get; }
        public abstract string UploadId { get; }
    }

    public abstract class PrintContextEvents : OperationContext
    {
        public abstract void NotifyAttachmentsStateChanged(PrintAttachmentsState state);
        public abstract void NotifyInformationStateChanged(PrintInformationState state);
    }

    public interface IPrintContext : IOperationContext
    {
        string UploadId { get; }
        string AttachmentsOutputDirectory { get; }
        string InformationOutputDirectory { get; }
        void NotifyAttachmentsStateChanged(PrintAttachmentsState state);
        void NotifyInformationStateChanged(PrintInformationState state);
    }

    public interface IProcessContext : IOperationContext
    {
        string InputDirectory { get; }
        string OutputDirectory { get; }
        IEnumerable<Guid> ProcessorIds { get; }
        void ReleaseProcessors(IEnumerable<Guid> processorIds);
    }

    public interface IUploadContext : IOperationContext
    {
        string InputDirectory { get; }
        string UploadId { get; set; }
    }

    public interface IProcessRequestRequest
    {
        Encoding ContentEncoding { get; }
        Stream InputStream { get; }
    }

    public interface IProcessRequestResponse
    {
        Encoding ContentEncoding { get; set; }
        Stream OutputStream { get; }
    }

    public interface IProcessRequestContext : IOperationContext
    {
        IProcessRequestRequest Request { get; }
        IProcessRequestResponse Response { get; }
    }

    public abstract class ControlResourceInputItem
    {
        public abstract string Name { get; }
        public abstract Stream GetStream();
    }

    public abstract class ControlResourceInputParameter
    {
        public abstract string Name { get; }
        public abstract string Value { get; }
    }

    public class Property
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class PrintAttachmentsState
    {
        public bool Complete { get; set; }
        public string Log { get; set; }
    }

    public class PrintInformationState
    {
        public bool Complete { get; set; }
        public string Log { get; set; }
    }

    public interface IExtensionOperationContext
    {
        Task DelegateControlResourceAsync(DelegateControlResourceParameters parameters);
        ControlResourceInputItem CreateControlResourceInputItemFromFile(string fullPath, string name);
        ControlResourceInputParameter CreateControlResourceInputParameter(string name, string value);
        Task DelegateProcessAsync(DelegateProcessParameters parameters);
        Task<string> DelegateProcessRequestAsync(DelegateProcessRequestParameters parameters);
    }

    public class DelegatedOperationParameters
    {
        /// <summary>
        /// Maps a progress report of the delegated operation to one of the caller's; null drops it.
        /// </summary>
        public Func<string, string> ProgressUpdater { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }

    public class DelegateControlResourceParameters : DelegatedOperationParameters
    {
        public string Action { get; set; }
        public IEnumerable<ControlResourceInputItem> InputItems { get; set; }
        public IEnumerable<ControlResourceInputParameter> InputParameters { get; set; }
        public string OutputDirectory { get; set; }
        public IReadOnlyList<Property> OutputProperties { get; set; }
        public string ResourceName { get; set; }
    }

    public class DelegateProcessParameters : DelegatedOperationParameters
    {
        public string InputDirectory { get; set; }
        public string OutputDirectory { get; set; }
        public IEnumerable<Guid> ProcessorIds { get; set; }
    }

    public class DelegateProcessRequestParameters : DelegatedOperationParameters
    {
        public string Request { get; set; }
    }

    public abstract class Event
    {
    }

    public enum EventErrorPolicy
    {
        Ignore,
        Stop
    }

    public abstract class CustomEvent : Event
    {
        public abstract bool WaitForCompletion { get; set; }
        public abstract bool NotifyAll { get; set; }
        public abstract bool NotifySelf { get; set; }
        public abstract EventErrorPolicy ErrorPolicy { get; set; }
        public abstract string EventId { get; set; }
        public abstract Stream GetOutputData();
        public abstract Task<bool> NotifyAsync(CancellationToken cancellationToken);
        public abstract void SetInputData(Stream stream);
    }

    public class AlreadyProcessedException : Exception
    {
        public AlreadyProcessedException(string message) : base(message) { }
    }

    public class NotSupportedOperationException : Exception
    {
        public NotSupportedOperationException(string message) : base(message) { }
    }
}
