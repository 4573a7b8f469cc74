// Stand-in for the maker's iikoBiz.SQLite library (not served by any registry): SQLite for NHibernate through Mono.Data.Sqlite, the database file under the program's app-data.
using System.Data.Common;
using System.IO;
using jalneLio.Common;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Hibernate.DAL;
using Mono.Data.Sqlite;
using NHibernate.Cfg;
using NHibernate.Cfg.Loquacious;
using NHibernate.Dialect;
using NHibernate.Driver;

namespace iikoBiz.SQLite
{
	public class SqliteSpecificFactory : IVendorSpecificFactory
	{
		private readonly SqliteConnectionStringHelper connectionStringHelper;

		public SqliteSpecificFactory(string connectionString, bool isTestEnvironment)
			: this(new SqliteConnectionStringHelper(connectionString))
		{
		}

		protected SqliteSpecificFactory(SqliteConnectionStringHelper connectionStringHelper)
		{
			this.connectionStringHelper = connectionStringHelper;
		}

		public IConnectionStringHelper GetConnectionStringHelper() => connectionStringHelper;

		public DbInitializer GetDbInitializer() => new DbInitializer(connectionStringHelper.DatabaseFile);

		public void ApplySpecifics(IDbIntegrationConfigurationProperties db)
		{
			db.Driver<MonoSqliteDriver>();
			db.Dialect<SQLiteDialect>();
			db.KeywordsAutoImport = Hbm2DDLKeyWords.AutoQuote;
		}
	}

	public class SqliteConnectionStringHelper : IConnectionStringHelper
	{
		private readonly string connectionString;

		// A relative or |DataDirectory| path is taken from the program's app-data folder.
		public SqliteConnectionStringHelper(string connectionString)
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			var dataSource = builder.TryGetValue("Data Source", out var value) ? (string) value : "iikoCard5POS.db";
			var inDataDirectory = dataSource.Contains("|DataDirectory|");
			dataSource = dataSource.Replace("|DataDirectory|", "").Replace('\\', Path.DirectorySeparatorChar);
			if (inDataDirectory || !Path.IsPathRooted(dataSource))
				dataSource = Path.Combine(AppEnvironment.GetAppDataLocation("iikoCard5"), dataSource.TrimStart(Path.DirectorySeparatorChar));
			DatabaseFile = Path.GetFullPath(dataSource);
			Directory.CreateDirectory(Path.GetDirectoryName(DatabaseFile));
			builder["Data Source"] = DatabaseFile;
			this.connectionString = builder.ConnectionString;
		}

		public string DatabaseFile { get; }

		public string GetConnectionString() => connectionString;

		internal static string FromSqlServer(string connectionString)
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			var database = builder.TryGetValue("Initial Catalog", out var catalog) || builder.TryGetValue("Database", out catalog) ? catalog : "iikoCard5POS";
			return $"Data Source={database}.db";
		}
	}

	public class MonoSqliteDriver : ReflectionBasedDriver
	{
		public MonoSqliteDriver()
			: base(typeof(SqliteConnection).Assembly.FullName, typeof(SqliteConnection).FullName, typeof(SqliteCommand).FullName)
		{
		}

		public override bool UseNamedPrefixInSql => true;

		public override bool UseNamedPrefixInParameter => true;

		public override string NamedPrefix => "@";

		public override bool SupportsMultipleOpenReaders => false;

		public override bool SupportsMultipleQueries => true;

		public override bool SupportsNullEnlistment => false;

		public override bool HasDelayedDistributedTransactionCompletion => true;
	}
}
