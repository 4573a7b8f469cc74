// Stand-in for the maker's jalneLio.Common.Hibernate library (not served by any registry): entities that exist once (the first row of their type), their ids cached.
using System;
using System.Collections.Concurrent;
using NHibernate;

namespace jalneLio.Common.Hibernate
{
	public static class SessionExtensions
	{
		private static readonly ConcurrentDictionary<Type, object> SingletonIds = new ConcurrentDictionary<Type, object>();

		public static T GetSingleton<T>(this ISession session) where T : class
		{
			return session.TryGetSingleton<T>() ?? throw new ObjectNotFoundException("singleton", typeof(T));
		}

		public static T TryGetSingleton<T>(this ISession session) where T : class
		{
			if (SingletonIds.TryGetValue(typeof(T), out var id) && session.Get<T>(id) is T cached)
				return cached;

			var singleton = session.CreateCriteria<T>().SetMaxResults(1).UniqueResult<T>();
			if (singleton != null)
				SingletonIds[typeof(T)] = session.GetIdentifier(singleton);
			return singleton;
		}

		public static void ResetSingletons() => SingletonIds.Clear();
	}
}
