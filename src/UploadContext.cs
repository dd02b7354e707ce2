/*
 * Exposes an upload request's input directory to the driver and stores the upload id the driver
 * assigns directly on the operation's response.
 */
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
    internal sealed class UploadContext: OperationContext<UploadRequest, UploadResponse>, IUploadContext
    {
        public UploadContext(UploadRequest request): base(request)
        {
        }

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

        string IUploadContext.InputDirectory => Request.InputDirectory;
    }
}
