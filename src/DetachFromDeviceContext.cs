/*
 * Wraps a detach-from-device request for the driver; everything is inherited from the generic
 * OperationContext base.
 */
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
	internal sealed class DetachFromDeviceContext : OperationContext<OperationRequest, OperationResponse>, IDetachFromDeviceContext
	{
		public DetachFromDeviceContext(OperationRequest request) : base(request)
		{
		}
	}
}
