/*
 * Serves one process request as both the driver's process context and its upload context. Both
 * views read the same input directory, and the upload id the driver sets is stored on the process
 * response. Released processors are reported to the driver wrapper context under the request's
 * operation id.
 */
using System;
using System.Linq;
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
    internal sealed class ProcessUploadContext: OperationContext<ProcessRequest, ProcessResponse>, IProcessContext, IUploadContext
    {
        private readonly IDriverWrapperContext _driverWrapperContext;

        public ProcessUploadContext(IDriverWrapperContext driverWrapperContext, ProcessRequest request): base(request)
        {
            _driverWrapperContext = driverWrapperContext;
        }

        string IProcessContext.InputDirectory => Request.InputDirectory;

        string IProcessContext.OutputDirectory => Request.OutputDirectory;

        System.Collections.Generic.IEnumerable<Guid> IProcessContext.ProcessorIds => Request.ProcessorIds;

        void IProcessContext.ReleaseProcessors(System.Collections.Generic.IEnumerable<Guid> processorIds)
        {
            if (processorIds == null)
            {
                throw new ArgumentNullException(nameof(processorIds));
            }

            // An empty set sends nothing, and a non-empty one is copied to an array, so the
            // sequence is enumerated twice.
            if (processorIds.Any())
            {
                _driverWrapperContext.NotifyProcessorsReleased(Request.OperationId, processorIds.ToArray());
            }
        }

        string IUploadContext.InputDirectory => Request.InputDirectory;

        string IUploadContext.UploadId
        {
            get
            {
                return Response.UploadId;
            }
            set
            {
                Response.UploadId = value;
            }
        }
    }
}
