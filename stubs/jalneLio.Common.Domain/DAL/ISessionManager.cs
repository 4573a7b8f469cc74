// Stand-in for the maker's jalneLio.Common.Domain library (not served by any registry): the session manager contract and the session managers by kind.
using System;
using System.Collections.Generic;
using NHibernate;

namespace jalneLio.Common.Domain.DAL
{
	public interface ISessionManager
	{
		void RunTransacted(Action<ISession> action);

		T CallTransacted<T>(Func<ISession, T> func);
	}

	public enum SessionType
	{
		Local,
		Slave
	}

	public class SessionManagerProvider
	{
		private readonly IReadOnlyDictionary<SessionType, ISessionManager> sessionManagers;

		public SessionManagerProvider(IReadOnlyDictionary<SessionType, ISessionManager> sessionManagers)
		{
			this.sessionManagers = sessionManagers;
		}

		public ISessionManager GetSessionManager(SessionType sessionType) => sessionManagers[sessionType];
	}

	public interface IDbVersionRepository
	{
		Version GetVersion(ISession session);

		void SetVersion(ISession session, Version version);
	}
}
