/*
 * Wraps a device-removal request; all behavior comes from the generic OperationContext base class.
 */
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
	internal sealed class DeviceRemovalContext : OperationContext<OperationRequest, OperationResponse>, IDeviceRemovalContext
	{
		public DeviceRemovalContext(OperationRequest request) : base(request)
		{
		}
	}
}
