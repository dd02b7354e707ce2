// Stand-in for the print host's contracts library (namespace DriverWrapperContracts), what the
// host and the wrapper exchange, which can't be had here: only the members that are called.
using System;
using System.Collections.Generic;
using System.Threading;
using Print3d;
using Print3d.Drivers;

namespace DriverWrapperContracts
{
    public interface IDriverWrapper
    {
        OperationResponse ExecuteOperation(OperationRequest request);
        void AbortOperationAsync(int operationId);
        void PauseOperationAsync(int operationId);
        void ResumeOperationAsync(int operationId);
        void NotifyDelegatedOperationProgressChanged(int operationId, string report);
        ProcessorInformation[] Processors { get; }
    }

    public interface IMonitorWrapper
    {
        OperationResponse ExecuteOperation(OperationRequest request);
    }

    public interface INotifyEvent
    {
        NotifyEventResponse NotifyEvent(NotifyCustomEventRequest request);
    }

    public interface IExtensionWrapperContext
    {
        OperationResponse DelegateOperation(OperationRequest request);
    }

    public interface IDriverWrapperContext : IExtensionWrapperContext, INotifyEvent
    {
        Version ApiVersion { get; }
        Guid DeviceId { get; }
        Guid DeviceModelId { get; }
        LogBase Log { get; }
        void NotifyPropertiesChanged(Property[] properties);
        void NotifyPrintDetailsStateChanged(int operationId, PrintDetailsState state);
        void NotifyProcessorsReleased(int operationId, Guid[] processorIds);
    }

    public interface IMonitorWrapperContext : INotifyEvent
    {
        Version ApiVersion { get; }
        Guid DeviceId { get; }
        Guid DeviceModelId { get; }
        LogBase Log { get; }
        PrintRequest TryGetPrintRequest(string uploadId);
        void NotifyPrintDetailsStateChanged(string uploadId, PrintDetailsState state);
        void NotifyDeviceStateChanged(string xmlReport);
    }

    public class OperationRequest
    {
        public int OperationId { get; set; }
        public bool WaitForCompletion { get; set; }
    }

    public class LoadRequest : OperationRequest
    {
        public string DriverPath { get; set; }
        public string MonitorPath { get; set; }
    }

    public class UnloadRequest : OperationRequest { }

    public class AttachToDeviceRequest : OperationRequest { }

    public class DetachFromDeviceRequest : OperationRequest { }

    public class DeviceAddedRequest : OperationRequest { }

    public class DeviceRemovalRequest : OperationRequest { }

    public class ControlResourceRequest : OperationRequest
    {
        public string Action { get; set; }
        /// <summary>Keyed by the file path, the value is the item's name.</summary>
        public KeyValuePair<string, string>[] InputItems { get; set; }
        public KeyValuePair<string, string>[] InputParameters { get; set; }
        public string OutputDirectory { get; set; }
        public bool ProgressDisabled { get; set; }
        public string ResourceName { get; set; }
    }

    public class CustomEventRequest : OperationRequest
    {
        public string EventId { get; set; }
        public byte[] InputData { get; set; }
    }

    public class GetExtensionManifestRequest : OperationRequest
    {
        public Guid TargetDriverId { get; set; }
        public string TargetDriverVersion { get; set; }
        public ProcessorInformation[] Processors { get; set; }
    }

    public class GetPrintAttachmentsRequest : OperationRequest
    {
        public string OutputDirectory { get; set; }
        public string UploadId { get; set; }
    }

    public class GetPrintInformationRequest : OperationRequest
    {
        public string OutputDirectory { get; set; }
        public string UploadId { get; set; }
    }

    public class PrintRequest : OperationRequest
    {
        public string UploadId { get; set; }
        public string AttachmentsOutputDirectory { get; set; }
        public string InformationOutputDirectory { get; set; }
    }

    public class ProcessRequest : OperationRequest
    {
        public string InputDirectory { get; set; }
        public string OutputDirectory { get; set; }
        public Guid[] ProcessorIds { get; set; }
        public bool ProgressDisabled { get; set; }
        public bool UploadScheduled { get; set; }
    }

    public class ProcessRequestRequest : OperationRequest
    {
        public string Data { get; set; }
    }

    public class UploadRequest : OperationRequest
    {
        public string InputDirectory { get; set; }
    }

    public enum OperationStatus
    {
        None,
        Completed,
        Success,
        Ended
    }

    public class OperationResponse
    {
        public OperationStatus Status { get; set; }

        public static OperationResponse Completed => new OperationResponse { Status = OperationStatus.Completed };
    }

    public class ControlResourceResponse : OperationResponse
    {
        public Property[] OutputProperties { get; set; }
    }

    public class CustomEventResponse : OperationResponse
    {
        public byte[] OutputData { get; set; }
    }

    public class GetExtensionManifestResponse : OperationResponse
    {
        public ProcessorInformation[] AddedProcessors { get; set; }
        public Guid[] RemovedProcessorIds { get; set; }
        public bool CanControlResource { get; set; }
        public bool CanProcessRequest { get; set; }
    }

    public class GetPrintAttachmentsResponse : OperationResponse
    {
        public string Log { get; set; }
    }

    public class GetPrintInformationResponse : OperationResponse { }

    public class ProcessResponse : OperationResponse
    {
        public string UploadId { get; set; }
    }

    public class ProcessRequestResponse : OperationResponse
    {
        public string Data { get; set; }
    }

    public class UploadResponse : OperationResponse
    {
        public string UploadId { get; set; }
    }

    public class Property
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class PrintDetailsState
    {
        public bool Attachments { get; set; }
        public bool Complete { get; set; }
        public string Log { get; set; }
    }

    public class NotifyCustomEventRequest
    {
        public bool NotifyAll { get; set; }
        public bool NotifySelf { get; set; }
        public EventErrorPolicy ErrorPolicy { get; set; }
        public string EventId { get; set; }
        public byte[] InputData { get; set; }
        public bool WaitForCompletion { get; set; }
        public bool IsInsideOperation { get; set; }
    }

    public class NotifyEventResponse { }

    public class NotifyCustomEventResponse : NotifyEventResponse
    {
        public byte[] OutputData { get; set; }
    }

    /// <summary>
    /// The context of the operation the host is running, which flows with the logical call; null
    /// outside an operation.
    /// </summary>
    public class OperationContext
    {
        private static readonly AsyncLocal<OperationContext> _current = new AsyncLocal<OperationContext>();
        private readonly Action<string> _progressChanged;

        public OperationContext(Action<string> progressChanged)
        {
            _progressChanged = progressChanged;
        }

        public static OperationContext Current
        {
            get { return _current.Value; }
            set { _current.Value = value; }
        }

        public void NotifyProgressChanged(string report)
        {
            _progressChanged(report);
        }
    }

    public class AlreadyProcessedException : Exception
    {
        public AlreadyProcessedException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class NotSupportedOperationException : Exception
    {
        public NotSupportedOperationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
