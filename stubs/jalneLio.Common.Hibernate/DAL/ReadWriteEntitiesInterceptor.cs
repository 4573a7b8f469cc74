// Stand-in for the maker's jalneLio.Common.Hibernate library (not served by any registry): an NHibernate interceptor that reports entities read and, after commit, entities written.
using System;
using System.Collections.Generic;
using System.Threading;
using jalneLio.Common.Domain.DAL;
using NHibernate;
using NHibernate.Type;

namespace jalneLio.Common.Hibernate.DAL
{
	public class ReadWriteEntitiesInterceptor : EmptyInterceptor
	{
		private readonly Action<object> onRead;
		private readonly Action<object> onWritten;
		private readonly ThreadLocal<List<object>> written = new ThreadLocal<List<object>>(() => new List<object>());

		// sessionManager: the manager whose sessions use this interceptor (kept for the maker's signature).
		public ReadWriteEntitiesInterceptor(Action<object> onRead, Action<object> onWritten, ISessionManager sessionManager)
		{
			this.onRead = onRead;
			this.onWritten = onWritten;
		}

		public override bool OnLoad(object entity, object id, object[] state, string[] propertyNames, IType[] types)
		{
			onRead?.Invoke(entity);
			return false;
		}

		public override bool OnSave(object entity, object id, object[] state, string[] propertyNames, IType[] types)
		{
			written.Value.Add(entity);
			return false;
		}

		public override bool OnFlushDirty(object entity, object id, object[] currentState, object[] previousState, string[] propertyNames, IType[] types)
		{
			written.Value.Add(entity);
			return false;
		}

		public override void AfterTransactionCompletion(ITransaction tx)
		{
			var entities = written.Value.ToArray();
			written.Value.Clear();
			if (tx == null || !tx.WasCommitted)
				return;

			foreach (var entity in entities)
			{
				onWritten?.Invoke(entity);
				EntityChangeNotifier.Notify(entity);
			}
		}
	}
}
