/*
 * Wraps a device-added request; all behavior comes from the generic OperationContext base.
 */
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
	internal sealed class DeviceAddedContext : OperationContext<OperationRequest, OperationResponse>, IDeviceAddedContext
	{
		public DeviceAddedContext(OperationRequest request) : base(request)
		{
		}
	}
}
