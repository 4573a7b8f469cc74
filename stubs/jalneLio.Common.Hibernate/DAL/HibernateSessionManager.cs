// Stand-in for the maker's jalneLio.Common.Hibernate library (not served by any registry): one NHibernate session and transaction per call, committed on success, rolled back on failure.
using System;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Logging;
using NHibernate;
using NHibernate.Cfg;

namespace jalneLio.Common.Hibernate.DAL
{
	public class HibernateSessionManager : ISessionManager
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(HibernateSessionManager));

		private readonly Lazy<ISessionFactory> sessionFactory;
		private readonly int retriesOnDbError;

		public HibernateSessionManager(Configuration configuration, string connectionString, int retriesOnDbError, int batchSize)
		{
			configuration.SetProperty(NHibernate.Cfg.Environment.ConnectionString, connectionString);
			if (batchSize > 0)
				configuration.SetProperty(NHibernate.Cfg.Environment.BatchSize, batchSize.ToString());
			this.retriesOnDbError = retriesOnDbError;
			sessionFactory = new Lazy<ISessionFactory>(configuration.BuildSessionFactory);
		}

		public IInterceptor Interceptor { get; set; }

		public void RunTransacted(Action<ISession> action)
		{
			CallTransacted<object>(session =>
			{
				action(session);
				return null;
			});
		}

		public T CallTransacted<T>(Func<ISession, T> func)
		{
			for (var attempt = 0; ; attempt++)
			{
				try
				{
					return CallInTransaction(func);
				}
				catch (ADOException ex) when (attempt < retriesOnDbError)
				{
					Log.Warn($"Database error, retrying the transaction: {ex.Message}");
				}
			}
		}

		private T CallInTransaction<T>(Func<ISession, T> func)
		{
			var sessionBuilder = sessionFactory.Value.WithOptions();
			if (Interceptor != null)
				sessionBuilder = sessionBuilder.Interceptor(Interceptor);

			using (var session = sessionBuilder.OpenSession())
			using (var transaction = session.BeginTransaction())
			{
				// Disposing a transaction that was not committed rolls it back.
				var result = func(session);
				if (transaction.IsActive)
					transaction.Commit();
				return result;
			}
		}
	}
}
