/*
 * Immutable name and value pair handed to the driver as a control-resource input parameter.
 */
using Print3d.Drivers;

namespace DriverClrWrapper
{
	internal sealed class ControlResourceInputParameter : Print3d.Drivers.ControlResourceInputParameter
	{
		public ControlResourceInputParameter(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public override string Name { get; }

		public override string Value { get; }
	}
}
