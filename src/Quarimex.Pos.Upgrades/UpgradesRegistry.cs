using System;
using System.Collections.Generic;
using jalneLio.Common.DBManagement;
using NHibernate;

namespace Quarimex.Pos.Upgrades
{
	public class UpgradesRegistry : IUpgradesRegistry
	{
		// Хэши заказов прежних версий считались иначе: пересчёт лояльности обязателен.
		public IReadOnlyDictionary<Version, Action<ISession>> Upgrades { get; } = new Dictionary<Version, Action<ISession>>
		{
			{ new Version(5, 0), session => session.CreateQuery("delete from OrderHash").ExecuteUpdate() }
		};
	}
}
