/*
 * Presents a host ProcessRequest to a driver as an operation context. Directories and processor
 * ids are read straight from the request. Progress reports reach the base context only when the
 * request allows progress. Released processors are reported to the host under the request's
 * operation id.
 */
using System;
using System.Linq;
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
    internal sealed class ProcessContext : OperationContext<ProcessRequest, ProcessResponse>, IProcessContext
    {
        //--------------------------------------------------------------------------------

        private readonly IDriverWrapperContext _driverWrapperContext;

        //--------------------------------------------------------------------------------

        public ProcessContext(IDriverWrapperContext driverWrapperContext, ProcessRequest request)
            : base(driverWrapperContext, request)
        {
            _driverWrapperContext = driverWrapperContext;
        }

        //--------------------------------------------------------------------------------

        public override void ReportProgress(string report)
        {
            // When the request disables progress, reports are dropped silently instead of being
            // forwarded.
            if (!Request.ProgressDisabled)
            {
                base.ReportProgress(report);
            }
        }

        //--------------------------------------------------------------------------------

        string IProcessContext.InputDirectory
        {
            get { return Request.InputDirectory; }
        }

        string IProcessContext.OutputDirectory
        {
            get { return Request.OutputDirectory; }
        }

        System.Collections.Generic.IEnumerable<Guid> IProcessContext.ProcessorIds
        {
            get { return Request.ProcessorIds; }
        }

        void IProcessContext.ReleaseProcessors(System.Collections.Generic.IEnumerable<Guid> processorIds)
        {
            if (processorIds == null) throw new ArgumentNullException("processorIds");
            // An empty set sends nothing to the host, and a non-empty one is copied to an array
            // first. The sequence is enumerated twice, once by Any and once by ToArray.
            if (processorIds.Any())
            {
                _driverWrapperContext.NotifyProcessorsReleased(Request.OperationId, processorIds.ToArray());
            }
        }

        //--------------------------------------------------------------------------------
    }
}
