/*
 * Wraps an attach request for the driver; all behavior comes from the generic OperationContext
 * base.
 */
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
	internal sealed class AttachToDeviceContext : OperationContext<OperationRequest, OperationResponse>, IAttachToDeviceContext
	{
		public AttachToDeviceContext(OperationRequest request) : base(request)
		{
		}
	}
}
