using jalneLio.Common.Hibernate;

namespace midaRex.Pos.Common
{
	public interface IPosUtils
	{
		void PosServiceRestart();
	}

	public interface IDatabaseCleaner
	{
		object SharedCleanDbLock { get; }

		void CleanDb(DbInitializer dbInitializer, DatabaseBackupMode backupMode = DatabaseBackupMode.Final);
	}
}
