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
using jalneLio.Common.Exceptions;
using jalneLio.Common.Hibernate.DAL;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Connection;
using NHibernate.Linq;
using NHibernate.Transaction;
using Quarimex.Pos.Dal.Hibernate;
using Quarimex.Pos.Dal.Hibernate.Mappings.Sqlite;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Transaction;
using Quarimex.Pos.Domain.Dal;
using Quarimex.Pos.Upgrades;
using Xunit;
using Certificate = Quarimex.Pos.Domain.BO.Certificate.Certificate;
using Coupon = Quarimex.Pos.Domain.BO.Coupon.Coupon;
using Dto = Quarimex.Pos.Contracts.Data;

namespace Quarimex.Pos.Tests
{
	// The storage as HibernateModule and RepositoryModule set it up, over a temp SQLite file and LiteDB folder.
	public sealed class StorageFixture : IDisposable
	{
		public StorageFixture()
		{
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
			new DatabaseManager(configuration, factory, new UpgradesRegistry(),
				new SessionManagerProvider(new Dictionary<SessionType, ISessionManager> { { SessionType.Local, Db } }), new DbVersionRepository())
				.CreateOrUpgrade(CancellationToken.None);

			var builder = new ContainerBuilder();
			builder.RegisterInstance(new PosRepositoryFactory(Path.Combine(Root, "LiteDb"))).As<IPosRepositoryFactory>();
			var locator = new AutofacServiceLocator(builder.Build());
			ServiceLocator.SetLocatorProvider(() => locator);
		}

		public string Root { get; }
		public ISessionManager Db { get; }

		public void Dispose() => Directory.Delete(Root, true);
	}

	public class DomainStorageTests : IClassFixture<StorageFixture>
	{
		private static readonly TransactionRepository Transactions = Repositories.Transaction;
		private readonly StorageFixture fixture;
		private readonly ISessionManager db;

		public DomainStorageTests(StorageFixture fixture) => db = (this.fixture = fixture).Db;

		private static DateTimeOffset Now => DateTimeOffset.Now;

		private static T Saved<T>(ISession session, T entity)
		{
			session.Save(entity);
			return entity;
		}

		private static Wallet NewWallet(ISession s, ProgramType type) =>
			Saved(s, new Wallet { Name = "w", IsActive = true, Program = Saved(s, new Program { Name = "p", ProgramType = type, IsActive = true }) });

		private (Guest, Wallet) NewGuestAndWallet() => db.CallTransacted(s => (Saved(s, new Guest { Name = "g" }), NewWallet(s, ProgramType.Deposit)));

		[Fact]
		public void UnconfirmedTransactionsAreClearedOrConfirmed()
		{
			var order = new PosOrder { Id = Guid.NewGuid() };
			var (guest, wallet) = NewGuestAndWallet();
			var externalId = Guid.NewGuid();
			void AddUnconfirmed() => db.RunTransacted(s =>
			{
				s.Save(new DiscountSumTransactionUnconfirmed(Now, null, order, 5, null, null));
				s.Save(new PayFromBalanceTransactionUnconfirmed(order.Id, guest, null, wallet, -10, 100, Now) { ExternalTransactionId = externalId });
			});
			List<Transaction> OfOrder() => db.CallTransacted(s => Transactions.GetAllByOrderId(s, order.Id)).OrderBy(t => t.Sum).ToList();

			AddUnconfirmed();
			db.RunTransacted(s => Transactions.ClearUnconfirmedTransactions(s, order.Id, false));
			Assert.IsType<PayFromBalanceTransactionUnconfirmed>(OfOrder().Single());
			db.RunTransacted(s => Transactions.ClearUnconfirmedTransactions(s, order.Id, true));
			Assert.Empty(OfOrder());

			AddUnconfirmed();
			Assert.Equal(2, db.CallTransacted(s => Transactions.ConfirmTransactions(s, order.Id, s.Get<Guest>(guest.Id))));
			Assert.Equal(0, db.CallTransacted(s => Transactions.ConfirmTransactions(s, order.Id, null)));
			var confirmed = OfOrder();
			Assert.Equal(new[] { typeof(PayFromBalanceTransaction), typeof(DiscountSumTransaction) }, confirmed.Select(t => t.GetType()));
			Assert.Equal(new[] { -10m, 5m }, confirmed.Select(t => t.Sum));
			Assert.All(confirmed, t => Assert.False(t.IsUnconfirmed));
			Assert.All(confirmed, t => Assert.Equal(guest.Id, t.Guest.Id));
			Assert.Equal(externalId, ((PayFromBalanceTransaction)confirmed[0]).ExternalTransactionId);
		}

		[Fact]
		public void ResetTransactionsLeaveTheNotResetRulesAndTheOrderOpen()
		{
			var order = new PosOrder { Id = Guid.NewGuid(), SumAfterAllDiscounts = 70 };
			var (guest, wallet) = NewGuestAndWallet();
			var close = new CloseOrderTransaction(order, guest, Now);
			var unconfirmed = new PayFromBalanceTransactionUnconfirmed(order.Id, guest, null, wallet, -1, 100, Now);
			db.RunTransacted(s =>
			{
				s.Save(close);
				s.Save(unconfirmed);
				s.Save(new PayFromBalanceTransaction { OrderId = order.Id, Guest = guest, Wallet = wallet, Sum = -10, CreatedOn = Now });
				s.Save(new PayFromBalanceTransaction { OrderId = order.Id, Guest = guest, Wallet = wallet, Sum = -20, CreatedOn = Now, IsReset = true });
			});
			Assert.True(db.CallTransacted(s => Transactions.IsOrderClosed(s, order.Id)));
			Assert.Equal(70, db.CallTransacted(s => Transactions.GetNotResetNotSentCloseOrderTransactionsSum(s, guest, null)));
			Assert.Equal(new[] { -10m, -1m }, db.CallTransacted(s => Transactions.GetNotResetPayFromBalanceTransactions(s, guest, null, order.Id)).Select(t => ((Transaction)t).Sum).OrderBy(x => x));

			db.RunTransacted(s => Transactions.ResetTransaction(s, s.Get<Transaction>(close.Id)));
			db.RunTransacted(s => Transactions.ResetTransaction(s, s.Get<Transaction>(unconfirmed.Id)));
			Assert.False(db.CallTransacted(s => Transactions.IsOrderClosed(s, order.Id)));
			Assert.Equal(0, db.CallTransacted(s => Transactions.GetNotResetNotSentCloseOrderTransactionsCount(s, guest, null)));
			var all = db.CallTransacted(s => Transactions.GetAllByOrderId(s, order.Id));
			Assert.DoesNotContain(all, t => t.Id == unconfirmed.Id);
			var cancel = Assert.IsType<CancelTransaction>(Assert.Single(all, t => t is CancelTransaction));
			Assert.Equal((-70m, close.Id), (cancel.Sum, cancel.CancelledTransaction.Id));
		}

		[Fact]
		public void AccurateBalanceIsStoredBalancePlusNotSentTransactions()
		{
			var order = new PosOrder { Id = Guid.NewGuid() };
			var (guest, wallet) = NewGuestAndWallet();
			var bonus = db.CallTransacted(s => NewWallet(s, ProgramType.BonusProgram));
			var userWalletId = db.CallTransacted(s =>
			{
				var created = Repositories.UserWallet.GetOrCreateOrRestore(s, guest, wallet);
				created.Balance = 100;
				created.IsDeleted = true;
				return created.Id;
			});
			db.RunTransacted(s =>
			{
				var restored = Repositories.UserWallet.GetOrCreateOrRestore(s, guest, wallet);
				Assert.Equal((userWalletId, false), (restored.Id, restored.IsDeleted));
				Repositories.UserWallet.RefillFromOrder(s, restored, null, 20, null, order, false);
				s.Save(new PayFromBalanceTransactionUnconfirmed(order.Id, guest, null, wallet, -30, 100, Now));
				s.Save(new RefillWalletFromOrderTransaction { Guest = guest, Wallet = wallet, Sum = 50, IsSent = true, CreatedOn = Now });
				s.Save(new PayFromBalanceTransaction { Guest = guest, Wallet = wallet, CertificateId = Guid.NewGuid(), Sum = -40, CreatedOn = Now });
				Repositories.UserWallet.RefillFromOrder(s, Repositories.UserWallet.GetOrCreateOrRestore(s, guest, bonus), null, 0, 3, order, false);
			});
			Assert.Equal(new[] { 90m, 3m }, db.CallTransacted(s => new[] { wallet, bonus }
				.Select(w => Repositories.UserWallet.GetAccurateBalance(s, Repositories.UserWallet.GetNotDeleted(s, guest, w.Id))).ToList()));
		}

		[Fact]
		public void CertificatesAndCouponsAreFoundByNumberAndUsableOnlyWhenUsable()
		{
			var number = Guid.NewGuid().ToString("N");
			var active = DateTime.Now.AddDays(-1);
			var certificates = new[]
			{
				new Certificate { Number = number, Balance = 10, ActivationDate = active },
				new Certificate { Balance = 10, ActivationDate = active, IsBlocked = true },
				new Certificate { Balance = 10 },
				new Certificate { Balance = 0, ActivationDate = active },
				new Certificate { Balance = 10, ActivationDate = active, ExpirationDate = active },
				new Certificate { Balance = 10, ActivationDate = active, IsDeleted = true }
			};
			var coupon = new Coupon { Number = number };
			db.RunTransacted(s =>
			{
				foreach (var certificate in certificates)
					s.Save(certificate);
				s.Save(coupon);
			});
			db.RunTransacted(s =>
			{
				Assert.Equal(certificates[0].Id, Repositories.Certificate.TryGetByNumber(s, number)?.Id);
				Assert.Null(Repositories.Certificate.TryGetByNumber(s, number + "x"));
				Assert.Equal(new[] { true, false, false, false, false, false }, certificates.Select(c => Repositories.Certificate.TryGetUsableById(s, c.Id) != null));
				Assert.Equal(coupon.Id, Repositories.Coupon.TryGetByNumber(s, number)?.Id);
				Assert.Null(Repositories.Coupon.TryGetByNumber(s, number + "x"));
			});
		}

		[Fact]
		public void DeletedCouponsAreRemovedInBatches()
		{
			var kept = new Coupon { Number = "kept" };
			db.RunTransacted(s =>
			{
				for (var i = 0; i < 5; i++)
					s.Save(new Coupon { Number = "deleted", IsDeleted = true });
				s.Save(kept);
			});
			var counts = new List<int>();
			Guid? last = null;
			for (RemovedCoupons removed; counts.Count < 5 && (removed = db.CallTransacted(s => Repositories.Coupon.RemoveDeleted(s, 2, last))).HardDeletedCount > 0; last = removed.LastProcessedId)
				counts.Add(removed.HardDeletedCount);
			Assert.Equal(new[] { 2, 2, 1 }, counts);
			Assert.Equal(new[] { kept.Id }, db.CallTransacted(s => s.Query<Coupon>().Where(c => c.Number == "kept" || c.Number == "deleted").Select(c => c.Id).ToList()));
		}

		[Fact]
		public void ExternalProgramsSavedBeforeTheDateAreDeletedWithTheirWallets()
		{
			var old = DateTime.Now.AddDays(-20);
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
				return new jalneLio.Common.Domain.BO.DB.Entity[] { wallet, campaign, Saved(s, new UserWallet { Guest = Saved(s, new Guest()), Wallet = wallet }),
					Saved(s, new MarketingCampaignToWalletBinding { MarketingCampaignId = campaign.Id, WalletId = wallet.Id }) };
			});
			Assert.Equal(1, db.CallTransacted(s => Repositories.Program.DeleteExternalProgramsBeforeDate(s, DateTime.Now.AddDays(-14))));
			db.RunTransacted(s =>
			{
				Assert.Equal(new[] { false, true, true }, programs.Select(p => s.Get<Program>(p.Id) != null));
				Assert.All(dependents, e => Assert.Null(s.Get(e.GetType(), e.Id)));
			});
		}

		[Fact]
		public void NotExportedAreTheConfirmedNotSentOnesOldestFirstUntilMarked()
		{
			db.RunTransacted(s => Transactions.MarkExported(s, Transactions.GetNotExported(s, int.MaxValue).Select(t => t.Id)));
			var order = new PosOrder { Id = Guid.NewGuid() };
			var sent = db.CallTransacted(s =>
			{
				s.Save(new DiscountSumTransactionUnconfirmed(Now.AddMinutes(-3), null, order, 1, null, null));
				return Enumerable.Range(0, 3).Select(i => Saved(s, new DiscountSumTransaction(Now.AddMinutes(i - 2), null, order.Id, i, null, null)).Id).ToList();
			});
			Assert.Equal(sent.Take(2), db.CallTransacted(s => Transactions.GetNotExported(s, 2)).Select(t => t.Id));

			db.RunTransacted(s => Transactions.MarkExported(s, sent.Take(1)));
			Assert.Equal(sent.Skip(1), db.CallTransacted(s => Transactions.GetNotExported(s, 10)).Select(t => t.Id));
			Assert.True(db.CallTransacted(s => s.Get<Transaction>(sent[0]).IsSent));
		}

		[Fact]
		public void OrdersAreKeptInLiteDbUntilBackedUp()
		{
			var orders = Repositories.Order;
			var number = Guid.NewGuid().ToString("N");
			var coupon = Guid.NewGuid();
			var first = orders.Add(new PosOrder { Id = Guid.NewGuid(), Number = number, OpenTime = DateTime.Now.AddHours(-1), CouponId = coupon, Items = { new OrderItem { ProductCode = "A" } }, ActivatedManualConditions = { coupon } });
			var second = orders.Add(new PosOrder { Id = Guid.NewGuid(), Number = number, OpenTime = DateTime.Now });
			second.GuestId = Guid.NewGuid();
			orders.Update(second);

			Assert.Equal(("A", coupon), (orders.GetById(first.Id).Items.Single().ProductCode, orders.GetById(first.Id).ActivatedManualConditions.Single()));
			Assert.Equal(second.GuestId, orders.TryGetLastByNumber(number).GuestId);
			Assert.False(orders.IsCouponUsedExceptOfSpecificOrder(coupon, first.Id));
			Assert.True(orders.IsCouponUsedExceptOfSpecificOrder(coupon, second.Id));
			Assert.Throws<BusinessProcessException>(() => orders.GetById(Guid.NewGuid()));

			orders.BackupAndDeleteDataBase();
			orders.Initialize();
			Assert.Null(orders.TryGetById(first.Id));
			Assert.Single(Directory.GetFiles(Path.Combine(fixture.Root, "LiteDb", "Backup")));
			orders.Add(first);
			Assert.NotNull(orders.TryGetById(first.Id));
		}

		[Fact]
		public void OperativeCacheAnswersOnlyAnEqualRequest()
		{
			var type = typeof(PosRepositoryFactory).Assembly.GetType("Quarimex.Pos.Host.OperativeCache`1").MakeGenericType(typeof(string));
			var cache = Activator.CreateInstance(type, (TimeSpan?)TimeSpan.FromMinutes(1));
			var item = type.GetProperty("Item");
			var requestId = Guid.NewGuid();
			Dto.CheckinRequest Checkin(string code) => new Dto.CheckinRequest
			{
				RequestId = requestId,
				Order = new Dto.Order { Id = requestId, Items = new[] { new Dto.OrderItem { ProductCode = code } } }
			};

			item.SetValue(cache, "answer", new object[] { Checkin("A") });
			Assert.Equal("answer", item.GetValue(cache, new object[] { Checkin("A") }));
			Assert.Null(item.GetValue(cache, new object[] { Checkin("B") }));
			Assert.Null(item.GetValue(cache, new object[] { new Dto.CloseRequest { RequestId = requestId, Order = Checkin("A").Order } }));
		}
	}
}
