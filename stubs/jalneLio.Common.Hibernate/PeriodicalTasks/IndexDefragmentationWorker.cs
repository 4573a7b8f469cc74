// Stand-in for the maker's jalneLio.Common.Hibernate library (not served by any registry): index defragmentation, done on SQLite by REINDEX and VACUUM.
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Logging;

namespace jalneLio.Common.Hibernate.PeriodicalTasks
{
	public interface IIndexDefragmentationWorker
	{
		void Run(ISessionManager sessionManager);
	}

	public class IndexDefragmentationWorker : IIndexDefragmentationWorker
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(IndexDefragmentationWorker));

		public void Run(ISessionManager sessionManager)
		{
			sessionManager.RunTransacted(session =>
			{
				session.CreateSQLQuery("REINDEX").ExecuteUpdate();
				// VACUUM can't run inside a transaction.
				session.Transaction.Commit();
				session.CreateSQLQuery("VACUUM").ExecuteUpdate();
			});
			Log.Info("Indexes rebuilt and database compacted.");
		}
	}
}
