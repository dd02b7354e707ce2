/*
 * Gives the loaded driver its view of the host. Identity, API version and log are read from the
 * wrapper context. Property changes are converted to contract properties and pushed back, and
 * events are created through EventFactory with the same context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriverWrapperContracts;
using Print3d;
using Print3d.Drivers;
using Property = Print3d.Drivers.Property;

namespace DriverClrWrapper
{
	internal sealed class DriverContext : IDriverContext, IEventFactory
	{
		private readonly IDriverWrapperContext _wrapperContext;

		public DriverContext(IDriverWrapperContext wrapperContext)
		{
			_wrapperContext = wrapperContext;
		}

		Version IDriverContext.ApiVersion => _wrapperContext.ApiVersion;

		Guid IDriverContext.DeviceId => _wrapperContext.DeviceId;

		Guid IDriverContext.DeviceModelId => _wrapperContext.DeviceModelId;

		LogBase IDriverContext.Log => _wrapperContext.Log;

		/// <summary>
		/// No print context is available here; every upload id gives null.
		/// </summary>
		IPrintContext IDriverContext.TryGetPrintContext(string uploadId) => null;

		void IDriverContext.NotifyPropertiesChanged(IEnumerable<Property> properties)
		{
			if (properties == null)
				throw new ArgumentNullException(nameof(properties));
			// The array is a snapshot of the sequence taken at call time.
			_wrapperContext.NotifyPropertiesChanged(properties.Select(p => new DriverWrapperContracts.Property { Name = p.Name, Value = p.Value }).ToArray());
		}

		Print3d.Drivers.Event IEventFactory.CreateEvent(Type eventType)
		{
			return EventFactory.CreateEvent(eventType, _wrapperContext);
		}
	}
}
