// Stand-in for the maker's jalneLio.Common library (not served by any registry): zips rolled-over logs and deletes old ones.
using System;
using System.IO;
using System.IO.Compression;
using jalneLio.Common.Logging;

namespace jalneLio.Common
{
	public static class LogsCompressor
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(LogsCompressor));

		// zips every log file of the logs folder that log4net no longer writes (not written today and not open)
		public static void CompressLogs()
		{
			var folder = IikoBizLogManager.LogsFolder;
			if (folder == null || !Directory.Exists(folder))
			{
				return;
			}
			foreach (var file in Directory.GetFiles(folder))
			{
				var written = File.GetLastWriteTime(file);
				if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || written >= DateTime.Today)
				{
					continue;
				}
				var zipPath = $"{file}.{written:yyyyMMddHHmmss}.zip";
				FileStream source;
				try
				{
					source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
				}
				catch (IOException e)
				{
					Log.Debug($"Log file {file} is in use: {e.Message}");
					continue;
				}
				using (source)
				using (var zip = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create))
				using (var entry = zip.CreateEntry(Path.GetFileName(file)).Open())
				{
					source.CopyTo(entry);
				}
				File.SetLastWriteTime(zipPath, written);
				File.Delete(file);
			}
		}

		public static void DeleteOldLogs(int olderThanDays)
		{
			var folder = IikoBizLogManager.LogsFolder;
			if (olderThanDays <= 0 || folder == null || !Directory.Exists(folder))
			{
				return;
			}
			var border = DateTime.Now.AddDays(-olderThanDays);
			foreach (var file in Directory.GetFiles(folder))
			{
				if (File.GetLastWriteTime(file) < border)
				{
					try
					{
						File.Delete(file);
					}
					catch (IOException e)
					{
						Log.Debug($"Old log file {file} is not deleted: {e.Message}");
					}
				}
			}
		}
	}
}
