// Stand-in for the maker's iikoBiz.MsSql library (not served by any registry): SQL Server can't run here, so the database named by Initial Catalog is a SQLite file under app-data.
using iikoBiz.SQLite;

namespace iikoBiz.MsSql
{
	public class MsSqlForPosSpecificFactory : SqliteSpecificFactory
	{
		public MsSqlForPosSpecificFactory(string connectionString, string masterConnectionString, bool isTestEnvironment)
			: base(new SqliteConnectionStringHelper(SqliteConnectionStringHelper.FromSqlServer(connectionString)))
		{
		}
	}
}
