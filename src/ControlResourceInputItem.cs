/*
 * File-backed input item holding a path and a name.
 */
using System.IO;
using Print3d.Drivers;

namespace DriverClrWrapper
{
	internal sealed class ControlResourceInputItem : Print3d.Drivers.ControlResourceInputItem
	{
		public ControlResourceInputItem(string filePath, string name)
		{
			FilePath = filePath;
			Name = name;
		}

		public string FilePath { get; }

		public override string Name { get; }

		public override Stream GetStream()
		{
			// Opens a new read-only stream per call, sharing read and delete access with others.
			return File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.Delete|FileShare.Read);
		}
	}
}
