/*
 * Sets up the POS storage over a temporary folder: an NHibernate session manager on a SQLite file
 * whose schema DatabaseManager creates or upgrades, plus a PosRepositoryFactory over a LiteDb
 * subfolder, registered as the process-wide ServiceLocator provider. DomainStorageTests shares one
 * StorageFixture across all its tests, so rows written by one test stay visible to the others. The
 * tests reach storage through the static Repositories accessors and the fixture's session manager,
 * and they check user wallet restoration, the LiteDB order store with its backup, and the
 * date-based deletion of external programs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Autofac.Extras.CommonServiceLocator;
using CommonServiceLocator;
using iikoBiz.SQLite;
using jalneLio.Common.DBManagement;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate.DAL;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Connection;
using NHibernate.Transaction;
using Quarimex.Pos.Dal.Hibernate;
using Quarimex.Pos.Dal.Hibernate.Mappings.Sqlite;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.Dal;
using Quarimex.Pos.Upgrades;
using Xunit;

namespace Quarimex.Pos.Tests
{
	// The storage as HibernateModule and RepositoryModule set it up, over a temp SQLite file and LiteDB folder.
	public sealed class StorageFixture : IDisposable
	{
		public StorageFixture()
		{
			// The new GUID in the folder name keeps each fixture's database apart from those of
			// other runs.
			Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pos-domain-" + Guid.NewGuid().ToString("N"))).FullName;
			var factory = new SqliteSpecificFactory("Data Source=" + Path.Combine(Root, "pos.db"), false);
			var connectionString = factory.GetConnectionStringHelper().GetConnectionString();
			var configuration = new Configuration();
			configuration.DataBaseIntegration(db =>
			{
				db.ConnectionString = connectionString;
				db.ConnectionProvider<DriverConnectionProvider>();
				factory.ApplySpecifics(db);
				db.IsolationLevel = IsolationLevel.Serializable;
				db.OrderInserts = true;
				db.TransactionFactory<AdoNetTransactionFactory>();
			});
			configuration.AddAssembly(typeof(PosMappingsSqlite).Assembly);
			Db = new HibernateSessionManager(configuration, connectionString, 0, 50);
			// Must finish before any test uses Db. DatabaseManager reaches the database through
			// the Local session type, which is mapped to this same session manager.
			new DatabaseManager(configuration, factory, new UpgradesRegistry(),
				new SessionManagerProvider(new Dictionary<SessionType, ISessionManager> { { SessionType.Local, Db } }), new DbVersionRepository())
				.CreateOrUpgrade(CancellationToken.None);

			var builder = new ContainerBuilder();
			builder.RegisterInstance(new PosRepositoryFactory(Path.Combine(Root, "LiteDb"))).As<IPosRepositoryFactory>();
			var locator = new AutofacServiceLocator(builder.Build());
			// The locator provider is global to the process, so the container built last is the
			// one every caller gets.
			ServiceLocator.SetLocatorProvider(() => locator);
		}

		public string Root { get; }
		public ISessionManager Db { get; }

		/// <summary>
		/// Deletes the whole temporary folder, including the SQLite file, the LiteDb folder and its
		/// backups.
		/// </summary>
		public void Dispose() => Directory.Delete(Root, true);
	}

	public class DomainStorageTests : IClassFixture<StorageFixture>
	{
		private readonly StorageFixture fixture;
		private readonly ISessionManager db;

		public DomainStorageTests(StorageFixture fixture) => db = (this.fixture = fixture).Db;

		/// <summary>
		/// Returns the entity after Save so that saves can be nested inside object initializers,
		/// with the id already assigned.
		/// </summary>
		private static T Saved<T>(ISession session, T entity)
		{
			session.Save(entity);
			return entity;
		}

		/// <summary>
		/// The inner Saved runs first, so the program is saved before the wallet that refers to it.
		/// </summary>
		private static Wallet NewWallet(ISession s, ProgramType type) =>
			Saved(s, new Wallet { Name = "w", IsActive = true, Program = Saved(s, new Program { Name = "p", ProgramType = type, IsActive = true }) });

		private (Guest, Wallet) NewGuestAndWallet() => db.CallTransacted(s => (Saved(s, new Guest { Name = "g" }), NewWallet(s, ProgramType.Deposit)));

		[Fact]
		public void DeletedUserWalletIsRestored()
		{
			// Guest and wallet are committed in their own transaction before the user wallet calls
			// use them.
			var (guest, wallet) = NewGuestAndWallet();
			var userWalletId = db.CallTransacted(s =>
			{
				var created = Repositories.UserWallet.GetOrCreateOrRestore(s, guest, wallet);
				// The deleted flag is set inside the first transaction, so it is stored before the
				// second lookup.
				created.IsDeleted = true;
				return created.Id;
			});

			var restored = db.CallTransacted(s => Repositories.UserWallet.GetOrCreateOrRestore(s, guest, wallet));

			// The second call must return the same row with IsDeleted cleared, not create a new
			// user wallet. Comparing tuples checks both facts in one assertion.
			Assert.Equal((userWalletId, false), (restored.Id, restored.IsDeleted));
		}

		[Fact]
		public void OrdersAreKeptInLiteDbUntilBackedUp()
		{
			var orders = Repositories.Order;
			var first = orders.Add(new PosOrder { Id = Guid.NewGuid(), Number = "n", OpenTime = DateTime.Now, Items = { new OrderItem { ProductCode = "A" } } });
			Assert.Equal("A", orders.GetById(first.Id).Items.Single().ProductCode);

			// Moves the LiteDB file into LiteDb/Backup. Initialize then opens an empty database,
			// so the order can no longer be found.
			orders.BackupAndDeleteDataBase();
			orders.Initialize();
			Assert.Null(orders.TryGetById(first.Id));
			// Expects exactly one backup file, so this must be the only test in the class that
			// backs up the orders database.
			Assert.Single(Directory.GetFiles(Path.Combine(fixture.Root, "LiteDb", "Backup")));
			// The same order can be added again, because the new database holds no copy of it.
			orders.Add(first);
			Assert.NotNull(orders.TryGetById(first.Id));
		}

		[Fact]
		public void ExternalProgramsSavedBeforeTheDateAreDeletedWithTheirWallets()
		{
			var old = DateTime.Now.AddDays(-20);
			// Program 0 is external (revision 1) and saved 20 days ago. Program 1 is external but
			// saved now. Program 2 is old but has no ExternalRevision. With a cutoff of 14 days
			// ago, only program 0 may go.
			var programs = new[]
			{
				new Program { ExternalRevision = 1, ExternalSavedOn = old },
				new Program { ExternalRevision = 2, ExternalSavedOn = DateTime.Now },
				new Program { ExternalSavedOn = old }
			};
			var dependents = db.CallTransacted(s =>
			{
				foreach (var program in programs)
					s.Save(program);
				var wallet = Saved(s, new Wallet { Program = programs[0] });
				var campaign = Saved(s, new MarketingCampaign { Program = programs[0] });
				// Every dependent hangs off program 0: its wallet and campaign, a user wallet on
				// that wallet, and the binding of campaign to wallet.
				return new jalneLio.Common.Domain.BO.DB.Entity[] { wallet, campaign, Saved(s, new UserWallet { Guest = Saved(s, new Guest()), Wallet = wallet }),
					Saved(s, new MarketingCampaignToWalletBinding { MarketingCampaignId = campaign.Id, WalletId = wallet.Id }) };
			});
			Assert.Equal(1, db.CallTransacted(s => Repositories.Program.DeleteExternalProgramsBeforeDate(s, DateTime.Now.AddDays(-14))));
			db.RunTransacted(s =>
			{
				// Only program 0 is gone (false). The recent external program and the non-external
				// old one both remain.
				Assert.Equal(new[] { false, true, true }, programs.Select(p => s.Get<Program>(p.Id) != null));
				Assert.All(dependents, e => Assert.Null(s.Get(e.GetType(), e.Id)));
			});
		}
	}
}
