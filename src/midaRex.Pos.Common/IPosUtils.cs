/*
 * Declares two contracts: restarting the POS service, and cleaning the database with a backup mode
 * that defaults to Final.
 */
using jalneLio.Common.Hibernate;

namespace midaRex.Pos.Common
{
	public interface IPosUtils
	{
		void PosServiceRestart();
	}

	public interface IDatabaseCleaner
	{
		void CleanDb(DbInitializer dbInitializer, DatabaseBackupMode backupMode = DatabaseBackupMode.Final);
	}
}
