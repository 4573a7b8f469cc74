// Stand-in for the maker's jalneLio.Common.Hibernate library (not served by any registry): schema creation/upgrade from the mappings, backup and recreation of the SQLite database file.
using System;
using System.IO;
using jalneLio.Common.Logging;
using Mono.Data.Sqlite;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;

namespace jalneLio.Common.Hibernate
{
	public enum DatabaseBackupMode
	{
		None,
		Final
	}

	public class DbInitializer
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(DbInitializer));

		private readonly string databaseFile;

		public DbInitializer(string databaseFile)
		{
			this.databaseFile = databaseFile;
		}

		public void CreateOrUpdateSchema(Configuration configuration)
		{
			var schemaUpdate = new SchemaUpdate(configuration);
			schemaUpdate.Execute(script => Log.Debug(script), true);
			if (schemaUpdate.Exceptions.Count > 0)
				throw new AggregateException("Database schema update failed.", schemaUpdate.Exceptions);
		}

		public void RecreateWorkingDb()
		{
			Log.Info("Recreating database " + databaseFile);
			SqliteConnection.ClearAllPools();
			foreach (var suffix in new[] { "", "-journal", "-wal", "-shm" })
				File.Delete(databaseFile + suffix);
		}

		public void BackupDatabase(string folder, DatabaseBackupMode backupMode)
		{
			var backupFolder = Path.Combine(folder, "Backup");
			Directory.CreateDirectory(backupFolder);
			var backupFile = Path.Combine(backupFolder,
				$"{Path.GetFileNameWithoutExtension(databaseFile)}_{backupMode}_{DateTime.Now:yyyyMMdd_HHmmss}{Path.GetExtension(databaseFile)}");
			File.Copy(databaseFile, backupFile, true);
			Log.Info($"Database {databaseFile} backed up to {backupFile}");
		}
	}
}
