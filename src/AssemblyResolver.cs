using System;
using System.IO;
using System.Reflection;

namespace DriverClrWrapper
{
	/// <summary>
	/// Lets the assemblies that a plug-in references be found beside it, in its own folder.
	/// </summary>
	internal static class AssemblyResolver
	{
		public static void ResolveDependenciesOf(string path)
		{
			string directory = Path.GetDirectoryName(Path.GetFullPath(path));
			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				string candidate = Path.Combine(directory, new AssemblyName(args.Name).Name + ".dll");
				return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
			};
		}
	}
}
