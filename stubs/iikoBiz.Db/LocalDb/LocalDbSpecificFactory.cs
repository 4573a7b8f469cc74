// Stand-in for the maker's iikoBiz.LocalDb library (not served by any registry): SQL Server LocalDB can't run here, so the database named by Initial Catalog is a SQLite file under app-data; the SQL Server tuning arguments are accepted and not used.
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using iikoBiz.SQLite;
using jalneLio.Common.Logging;
using Mono.Data.Sqlite;

namespace iikoBiz.LocalDb
{
	public class LocalDbSpecificFactory : SqliteSpecificFactory
	{
		public LocalDbSpecificFactory(string connectionString, string masterConnectionString, int? memoryLimitMb, string liteDbFolderName,
			bool isTypicalUserMachine, int? backupTimeoutSeconds, int? dropDatabaseTimeoutSeconds, int? createDatabaseTimeoutSeconds,
			int? configureTimeoutSeconds, int? backupMinFreeSpacePercent)
			: base(new LocalDbConnectionStringHelper(connectionString))
		{
		}
	}

	public class LocalDbConnectionStringHelper : SqliteConnectionStringHelper
	{
		private readonly string instanceName;

		public LocalDbConnectionStringHelper(string connectionString) : base(FromSqlServer(connectionString))
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			var dataSource = builder.TryGetValue("Data Source", out var value) ? (string) value : "";
			instanceName = dataSource.Substring(dataSource.LastIndexOf('\\') + 1);
			LocalDbInstanceHelper.Instances[instanceName] = GetConnectionString();
		}

		public string GetInstanceName() => instanceName;
	}

	public static class LocalDbInstanceHelper
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(LocalDbInstanceHelper));

		internal static readonly ConcurrentDictionary<string, string> Instances = new ConcurrentDictionary<string, string>();

		// Closes the pooled connections of the instance's database, then opens it again and checks it.
		public static void RestartInstance(string instanceName)
		{
			if (!Instances.TryGetValue(instanceName, out var connectionString))
				throw new InvalidOperationException($"Unknown LocalDB instance '{instanceName}'.");

			Log.Info($"Restarting LocalDB instance '{instanceName}'...");
			SqliteConnection.ClearAllPools();
			using (var connection = new SqliteConnection(connectionString))
			using (var command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = "PRAGMA quick_check";
				var check = command.ExecuteScalar();
				if (!"ok".Equals(check))
					throw new InvalidOperationException($"LocalDB instance '{instanceName}' restarted, database check failed: {check}");
			}
			Log.Info($"LocalDB instance '{instanceName}' restarted.");
		}
	}
}
