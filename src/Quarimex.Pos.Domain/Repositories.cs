/*
 * Process-wide access to the repositories. The order store is resolved lazily from the service
 * locator, every other repository is one shared static instance used with the caller's session,
 * and the caching ones are emptied through ResetCachingRepositories. PosSettingsManager and
 * PosServerState hold settings and run-time state as plain properties.
 */
using System;
using CommonServiceLocator;
using jalneLio.Common.Domain.DAL;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Counter;
using Quarimex.Pos.Domain.BO.Monitoring;
using Quarimex.Pos.Domain.Dal;

namespace Quarimex.Pos.Domain
{
	public static class Repositories
	{
		/// <summary>
		/// Resolved on the first read of Order, so the container must be set up before then; later
		/// reads return the same instance.
		/// </summary>
		private static IOrderRepository order;

		// the LiteDB orders, from the IPosRepositoryFactory of the container
		public static IOrderRepository Order => order ?? (order = ServiceLocator.Current.GetInstance<IPosRepositoryFactory>().GetOrderRepository());

		/// <summary>
		/// There is one instance of each for the whole process, and their methods take the session
		/// to work in.
		/// </summary>
		public static readonly Repository<PosSettings> PosSettings = new Repository<PosSettings>();
		public static readonly Repository<ApiClient> ApiClient = new Repository<ApiClient>();
		public static readonly PosClientInfoRepository PosClientInfo = new PosClientInfoRepository();
		public static readonly ExchangeStateRepository ExchangeState = new ExchangeStateRepository();
		public static readonly Repository<MonitoringEvent> MonitoringEvent = new Repository<MonitoringEvent>();
		public static readonly GuestRepository Guest = new GuestRepository();
		public static readonly Repository<GuestCategory> GuestCategory = new Repository<GuestCategory>();
		public static readonly GuestCategoryBindingRepository GuestCategoryBinding = new GuestCategoryBindingRepository();
		public static readonly MagnetCardRepository MagnetCard = new MagnetCardRepository();
		public static readonly Repository<CardMask> CardMask = new Repository<CardMask>();
		public static readonly ProgramRepository Program = new ProgramRepository();
		/// <summary>
		/// Wallet and MarketingCampaign are the two caching repositories here, and they hold their
		/// GetAll lists between resets.
		/// </summary>
		public static readonly WalletRepository Wallet = new WalletRepository();
		public static readonly UserWalletRepository UserWallet = new UserWalletRepository();
		public static readonly CachingRepository<MarketingCampaign> MarketingCampaign = new CachingRepository<MarketingCampaign>();
		public static readonly Repository<MarketingCampaignAction> MarketingCampaignAction = new Repository<MarketingCampaignAction>();
		public static readonly MarketingCampaignToWalletBindingRepository MarketingCampaignToWalletBinding = new MarketingCampaignToWalletBindingRepository();
		public static readonly Repository<ComboCategory> ComboCategory = new Repository<ComboCategory>();
		public static readonly CertificateRepository Certificate = new CertificateRepository();
		public static readonly CouponRepository Coupon = new CouponRepository();
		public static readonly TransactionRepository Transaction = new TransactionRepository();
		public static readonly GuestLoyaltyCounterRepository GuestLoyaltyCounterRepository = new GuestLoyaltyCounterRepository();
		public static readonly CounterRepository<Guest> GuestCounterNum = new CounterRepository<Guest>();
		public static readonly CounterRepository<UserWallet> UserWalletCounterNum = new CounterRepository<UserWallet>();

		// after the data that they hold has changed (sync, cleaned database, saved or deleted programs)
		public static void ResetCachingRepositories()
		{
			// Only drops the lists, and each is read again on the next GetAll.
			Wallet.Reset();
			MarketingCampaign.Reset();
		}
	}

	// Set from the settings when the container is built.
	public static class PosSettingsManager
	{
		public static int GuestsBatchSize { get; set; }

		public static TimeSpan OfflineThreshold { get; set; }

		public static TimeSpan OfflinePeriod { get; set; }

		public static int SynchronizeTimeout { get; set; }

		public static int SynchronizeTtl { get; set; }

		public static int SingleGuestSynchronizeTtl { get; set; }

		public static int TimeSynchronizeTimeout { get; set; }

		public static TimeSpan SentDataExpirationPeriod { get; set; }

		/// <summary>
		/// The only one with a default, true; the others stay 0 or a zero TimeSpan until set.
		/// </summary>
		public static bool ComboAutoPickEnabled { get; set; } = true;
	}

	public class PosServerState
	{
		// no main server: nothing is synchronized, no access token is asked for
		public bool IsStandaloneMode { get; set; }

		public bool MaintenanceOnMain { get; set; }

		public bool NeedRestart { get; set; }
	}
}
