// Stand-in for the maker's jalneLio.Common.Domain library (not served by any registry): the base repository over an NHibernate session and its change event.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NHibernate;

namespace jalneLio.Common.Domain.DAL
{
	public class Repository<T> where T : class
	{
		private static event EventHandler<ChangeEntityEventArgs<T>> Changed;

		static Repository()
		{
			EntityChangeNotifier.Listeners[typeof(T)] = entity => Changed?.Invoke(null, new ChangeEntityEventArgs<T>((T) entity));
		}

		// Raised after a transaction that saved or updated an entity of this type has been committed.
		public event EventHandler<ChangeEntityEventArgs<T>> EntityChanged
		{
			add => Changed += value;
			remove => Changed -= value;
		}

		public virtual T GetById(ISession session, Guid id) => TryGetById(session, id) ?? throw new ObjectNotFoundException(id, typeof(T));

		public virtual T TryGetById(ISession session, Guid id) => session.Get<T>(id);

		public virtual IList<T> GetAll(ISession session) => session.CreateCriteria<T>().List<T>();

		public virtual void Add(ISession session, T entity) => session.Save(entity);

		public virtual void Update(ISession session, T entity) => session.Update(entity);

		public virtual void Remove(ISession session, T entity) => session.Delete(entity);
	}

	public class ChangeEntityEventArgs<T> : EventArgs
	{
		public ChangeEntityEventArgs(T changedEntity)
		{
			ChangedEntity = changedEntity;
		}

		public T ChangedEntity { get; }
	}

	internal static class EntityChangeNotifier
	{
		internal static readonly ConcurrentDictionary<Type, Action<object>> Listeners = new ConcurrentDictionary<Type, Action<object>>();

		internal static void Notify(object entity)
		{
			for (var type = NHibernateUtil.GetClass(entity); type != null; type = type.BaseType)
			{
				if (Listeners.TryGetValue(type, out var listener))
					listener(entity);
			}
		}
	}
}
