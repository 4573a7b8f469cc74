/*
 * Wipes and rebuilds the working database while holding a static lock. It first backs the database
 * up unless the mode is None, then backs up and deletes order data and recreates the database.
 * After that it resets the caching repositories, reruns configuration, resets session singletons
 * and reinitialises orders.
 */
using Quarimex.Pos.Converters;
using jalneLio.Common;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate;
using jalneLio.Common.PC.Config;
using System.Threading;

namespace Quarimex.Pos.Host
{
	using midaRex.Pos.Common;

	public class DatabaseCleaner : IDatabaseCleaner
	{
		/// <summary>
		/// Static, so every DatabaseCleaner instance shares one lock; SharedCleanDbLock exposes it
		/// so other code can wait until a clean has finished.
		/// </summary>
		private static readonly object sharedCleanDbLock = new();

		public object SharedCleanDbLock => sharedCleanDbLock;

		public void CleanDb(DbInitializer dbInitializer, DatabaseBackupMode backupMode = DatabaseBackupMode.Final)
		{
			lock (sharedCleanDbLock)
			{
				if (backupMode != DatabaseBackupMode.None)
					dbInitializer.BackupDatabase(AppEnvironment.GetAppDataLocation("iikoCard5"), backupMode);

				Domain.Repositories.Order.BackupAndDeleteDataBase();

				dbInitializer.RecreateWorkingDb();

				// Cached repositories are reset after the recreate, so they stop serving rows from
				// the deleted database.
				Domain.Repositories.ResetCachingRepositories();

				ConfigurationHelper.Configure(CancellationToken.None).Wait(CancellationToken.None);

				SessionExtensions.ResetSingletons();

				Domain.Repositories.Order.Initialize();
			}
		}
	}
}
