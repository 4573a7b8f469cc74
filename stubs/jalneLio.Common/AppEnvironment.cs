// Stand-in for the maker's jalneLio.Common library (not served by any registry): the machine-wide data folder of a product.
using System;
using System.IO;

namespace jalneLio.Common
{
	public static class AppEnvironment
	{
		// %ProgramData%\<product> on Windows; ~/.local/share/<product> elsewhere (/usr/share is not writable there)
		public static string GetAppDataLocation(string productName)
		{
			var root = Environment.GetFolderPath(Environment.OSVersion.Platform == PlatformID.Win32NT
				? Environment.SpecialFolder.CommonApplicationData
				: Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
			return Directory.CreateDirectory(Path.Combine(root, productName)).FullName;
		}
	}
}
