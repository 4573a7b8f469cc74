/*
 * Gives the database management layer an empty map from version to session upgrade action.
 */
using System;
using System.Collections.Generic;
using jalneLio.Common.DBManagement;
using NHibernate;

namespace Quarimex.Pos.Upgrades
{
	public class UpgradesRegistry : IUpgradesRegistry
	{
		public IReadOnlyDictionary<Version, Action<ISession>> Upgrades { get; } = new Dictionary<Version, Action<ISession>>();
	}
}
