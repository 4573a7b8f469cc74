/*
 * Finds the per-user data folder, creates its Logs subfolder and builds the trace log path, and
 * copies files from a legacy Data folder next to the program into the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using jalneLio.Common;

namespace midaRex.Pos.Common.Config
{
	public static class PosLocalDataHelper
	{
		public static string EnsureAppDataPath() => AppEnvironment.GetAppDataLocation("iikoCard5");

		/// <summary>
		/// Creates the Logs folder if it is missing on every call, so the returned path always
		/// exists.
		/// </summary>
		public static string GetLogsPath() => Directory.CreateDirectory(Path.Combine(EnsureAppDataPath(), "Logs")).FullName;

		public static string GetTraceLogPath() => Path.Combine(GetLogsPath(), "trace.log");

		// older versions kept their data in a Data folder beside the program: copied into the data folder unless already there
		public static IList<Exception> MigrateLegacyDataSafe()
		{
			// Errors are collected instead of thrown. A failing file is recorded and skipped, and
			// a failure outside the loop ends the run with that error. An empty list means there
			// was no legacy folder or no copy failed.
			var errors = new List<Exception>();
			try
			{
				var target = EnsureAppDataPath();
				var legacy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
				if (!Directory.Exists(legacy))
					return errors;

				foreach (var file in Directory.GetFiles(legacy, "*", SearchOption.AllDirectories))
				{
					try
					{
						// The relative path is cut from the legacy path, including its separator,
						// so subfolders are recreated under the target. Example: Data\Sub\a.db
						// becomes target\Sub\a.db.
						var destination = Path.Combine(target, file.Substring(legacy.Length + 1));
						if (File.Exists(destination))
							continue;
						Directory.CreateDirectory(Path.GetDirectoryName(destination));
						File.Copy(file, destination);
					}
					catch (Exception e)
					{
						errors.Add(e);
					}
				}
			}
			catch (Exception e)
			{
				errors.Add(e);
			}
			return errors;
		}
	}
}
