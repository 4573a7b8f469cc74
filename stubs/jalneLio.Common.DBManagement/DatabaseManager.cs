// Stand-in for the maker's jalneLio.Common.DBManagement library (not served by any registry): creates the schema from the mappings, then runs the registered upgrades newer than the database version.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate.DAL;
using jalneLio.Common.Logging;
using NHibernate;
using NHibernate.Cfg;

namespace jalneLio.Common.DBManagement
{
	public interface IDatabaseManager
	{
		void CreateOrUpgrade(CancellationToken cancellationToken);
	}

	public interface IUpgradesRegistry
	{
		// Data upgrades by the database version they lead to; a new database gets the highest version without running them.
		IReadOnlyDictionary<Version, Action<ISession>> Upgrades { get; }
	}

	public class DatabaseManager : IDatabaseManager
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(DatabaseManager));

		private readonly Configuration configuration;
		private readonly IVendorSpecificFactory vendorSpecificFactory;
		private readonly IUpgradesRegistry upgradesRegistry;
		private readonly SessionManagerProvider sessionManagerProvider;
		private readonly IDbVersionRepository dbVersionRepository;

		public DatabaseManager(Configuration configuration, IVendorSpecificFactory vendorSpecificFactory, IUpgradesRegistry upgradesRegistry,
			SessionManagerProvider sessionManagerProvider, IDbVersionRepository dbVersionRepository)
		{
			this.configuration = configuration;
			this.vendorSpecificFactory = vendorSpecificFactory;
			this.upgradesRegistry = upgradesRegistry;
			this.sessionManagerProvider = sessionManagerProvider;
			this.dbVersionRepository = dbVersionRepository;
		}

		public void CreateOrUpgrade(CancellationToken cancellationToken)
		{
			vendorSpecificFactory.GetDbInitializer().CreateOrUpdateSchema(configuration);

			var sessionManager = sessionManagerProvider.GetSessionManager(SessionType.Local);
			var dbVersion = sessionManager.CallTransacted(dbVersionRepository.GetVersion);
			var upgrades = upgradesRegistry.Upgrades;
			if (dbVersion == null)
			{
				dbVersion = upgrades.Keys.DefaultIfEmpty(new Version(0, 0)).Max();
				sessionManager.RunTransacted(session => dbVersionRepository.SetVersion(session, dbVersion));
				Log.Info($"Database created, version {dbVersion}");
				return;
			}

			foreach (var upgrade in upgrades.Where(u => u.Key > dbVersion).OrderBy(u => u.Key))
			{
				cancellationToken.ThrowIfCancellationRequested();
				sessionManager.RunTransacted(session =>
				{
					upgrade.Value(session);
					dbVersionRepository.SetVersion(session, upgrade.Key);
				});
				Log.Info($"Database upgraded to version {upgrade.Key}");
			}
		}
	}
}
