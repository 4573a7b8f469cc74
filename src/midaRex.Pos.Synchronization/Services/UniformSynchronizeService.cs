/*
 * Keeps the POS database in step with the main server. A synchronization run, allowed one at a
 * time by a lock, first pushes unexported transactions in batches. It then downloads the whole
 * data set and applies it section by section in one transaction, resets cached singletons and
 * caching repositories, and records the outcome in the exchange state and PosServerState.
 * SyncSingleGuest fetches one guest on demand inside the caller's session and is throttled per
 * credential. Data is applied through EntityMapper upserts keyed by id, with each item's nested
 * children upserted under it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using jalneLio.Common;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Logging;
using midaRex.Pos.Common;
using midaRex.Pos.Synchronization.Helpers;
using Newtonsoft.Json.Linq;
using NHibernate;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Certificate;
using Quarimex.Pos.Domain.BO.Coupon;
using Quarimex.Pos.Domain.BO.ExchangeState;

namespace midaRex.Pos.Synchronization.Services
{
	public class UniformSynchronizeService
	{
		/// <summary>
		/// At most this many transactions are sent per request, and a shorter batch ends the push
		/// loop.
		/// </summary>
		private const int TransactionsBatchSize = 500;
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(UniformSynchronizeService));

		// the main server's data sections in the order they are applied, with the sections nested in each item
		private static readonly (string Key, Type Type, (string Key, Type Type)[] Nested)[] Sections =
		{
			("apiClients", typeof(ApiClient), new (string, Type)[0]),
			("categories", typeof(GuestCategory), new (string, Type)[0]),
			("comboCategories", typeof(ComboCategory), new (string, Type)[0]),
			("programs", typeof(Program), new[] { ("wallets", typeof(Wallet)), ("campaigns", typeof(MarketingCampaign)) }),
			("campaignWalletBindings", typeof(MarketingCampaignToWalletBinding), new (string, Type)[0]),
			("guests", typeof(Guest), new[] { ("cards", typeof(MagnetCard)), ("wallets", typeof(UserWallet)) }),
			("certificates", typeof(Certificate), new (string, Type)[0]),
			("coupons", typeof(Coupon), new (string, Type)[0]),
			("cardMasks", typeof(CardMask), new (string, Type)[0])
		};

		/// <summary>
		/// Held for a whole Synchronize run so that two runs never overlap.
		/// </summary>
		private readonly object syncLock = new object();
		/// <summary>
		/// Holds the last request time per trimmed credential for the single-guest throttle.
		/// </summary>
		private readonly ConcurrentDictionary<string, DateTime> singleGuestRequests = new ConcurrentDictionary<string, DateTime>();
		private readonly ISessionManager sessionManager;
		private readonly PosServerState posServerState;

		public UniformSynchronizeService(ISessionManager sessionManager, PosServerState posServerState)
		{
			this.sessionManager = sessionManager;
			this.posServerState = posServerState;
		}

		/// <summary>
		/// Scheduled runs fail quietly: in standalone mode, when another run holds the lock, and on
		/// failure, which is logged and recorded. Manual runs, with scheduled set to false, throw
		/// in standalone mode, wait for the lock and rethrow failures.
		/// </summary>
		public void Synchronize(bool scheduled = true)
		{
			if (posServerState.IsStandaloneMode)
			{
				if (scheduled)
					return;
				throw new InvalidOperationException(MainServerClient.NoMainServer);
			}
			if (!Monitor.TryEnter(syncLock, scheduled ? TimeSpan.Zero : Timeout.InfiniteTimeSpan))
				return;
			try
			{
				// Reading settings, each push batch, marking exported, applying data and recording
				// the outcome each run in separate transactions, so a failed apply still leaves
				// the pushed transactions marked exported.
				var settings = sessionManager.CallTransacted(session => session.TryGetSingleton<PosSettings>());
				var sent = PushTransactions(settings);
				var data = (JObject)MainServerClient.Get(settings, "api/pos/data");
				sessionManager.RunTransacted(session => Apply(session, data));
				jalneLio.Common.Hibernate.SessionExtensions.ResetSingletons();
				Repositories.ResetCachingRepositories();
				RecordExchange(null);
				Log.Info($"Synchronized with the main server: {sent} transaction(s) sent, data of {data["serverTime"]} received");
			}
			catch (Exception ex)
			{
				// A MainServerException is logged by its message alone; any other exception is
				// logged with the exception attached.
				Log.Warn("Synchronization with the main server failed: " + ex.Message, ex is MainServerException ? null : ex);
				RecordExchange(ex);
				if (!scheduled)
					throw;
			}
			finally
			{
				Monitor.Exit(syncLock);
			}
		}

		/// <summary>
		/// Skips standalone mode, empty credentials, and a credential requested less than
		/// SingleGuestSynchronizeTtl seconds ago; with a TTL of 30, a repeat after 10 s returns at
		/// once. The time is recorded before the request, so a failed request also starts the TTL.
		/// Main server errors are logged and swallowed. The guest is applied with its nested cards,
		/// wallets and category ids, as in a full sync, and certificates waiting for this guest are
		/// then linked.
		/// </summary>
		public void SyncSingleGuest(ISession session, AuthData authData)
		{
			var credential = authData?.Credential?.Trim();
			if (posServerState.IsStandaloneMode || string.IsNullOrEmpty(credential))
				return;
			if (singleGuestRequests.TryGetValue(credential, out var last) && (DateTime.UtcNow - last).TotalSeconds < PosSettingsManager.SingleGuestSynchronizeTtl)
				return;
			singleGuestRequests[credential] = DateTime.UtcNow;
			try
			{
				var guest = (JObject)MainServerClient.Get(session.TryGetSingleton<PosSettings>(), "api/pos/guest?credential=" + Uri.EscapeDataString(credential));
				ApplyItem(session, Sections.Single(s => s.Type == typeof(Guest)), guest);
				LinkCertificates(session);
				Log.Info($"Guest {guest["id"]} received from the main server");
			}
			catch (MainServerException ex)
			{
				Log.Info($"Guest '{credential}' was not received from the main server: {ex.Message}");
			}
		}

		/// <summary>
		/// Takes batches of up to 500 unexported transactions, posts them as JSON, and marks as
		/// exported the ids the server lists as accepted. The loop stops on an empty batch, a short
		/// batch, or a batch with nothing accepted. Example: 1200 pending, all accepted, go out as
		/// 500, 500 and 200, and 1200 is returned.
		/// </summary>
		private int PushTransactions(PosSettings settings)
		{
			var sent = 0;
			while (true)
			{
				var batch = sessionManager.CallTransacted(session =>
					Repositories.Transaction.GetNotExported(session, TransactionsBatchSize).Select(EntityMapper.ToJson).ToList());
				if (batch.Count == 0)
					return sent;
				var accepted = new HashSet<Guid>(MainServerClient.Post(settings, "api/pos/transactions", batch)["accepted"].Select(t => t.ToObject<Guid>()));
				sessionManager.RunTransacted(session => Repositories.Transaction.MarkExported(session, accepted));
				sent += accepted.Count;
				if (batch.Count < TransactionsBatchSize || accepted.Count == 0)
					return sent;
			}
		}

		/// <summary>
		/// Organization settings are upserted onto the existing singleton whatever their JSON id
		/// is. A missing section counts as empty, and sections are applied in the order of
		/// Sections.
		/// </summary>
		private static void Apply(ISession session, JObject data)
		{
			if (data["organizationSettings"] is JObject organization)
				EntityMapper.Upsert(session, typeof(OrganizationSettings), organization, existing: session.TryGetSingleton<OrganizationSettings>());
			foreach (var section in Sections)
				foreach (var item in (data[section.Key] as JArray ?? new JArray()).OfType<JObject>())
					ApplyItem(session, section, item);
			LinkCertificates(session);
		}

		// a certificate gets its owner when the main server's guest is here
		private static void LinkCertificates(ISession session)
		{
			// A bulk HQL update runs directly in the database, so Certificate objects already
			// loaded in the session keep their old GuestId.
			session.CreateQuery("update Certificate set GuestId = MainServerGuestId where GuestId is null and MainServerGuestId in (select g.Id from Guest g)")
				.ExecuteUpdate();
		}

		/// <summary>
		/// Nested arrays are upserted item by item with the parent entity as owner. A guest item
		/// carrying a categoryIds array also has its category bindings brought in line with it.
		/// </summary>
		private static void ApplyItem(ISession session, (string Key, Type Type, (string Key, Type Type)[] Nested) section, JObject item)
		{
			var entity = EntityMapper.Upsert(session, section.Type, item);
			foreach (var nested in section.Nested)
				foreach (var child in (item[nested.Key] as JArray ?? new JArray()).OfType<JObject>())
					EntityMapper.Upsert(session, nested.Type, child, entity);
			if (entity is Guest guest && item["categoryIds"] is JArray categoryIds)
				ApplyCategories(session, guest, categoryIds.Select(c => c.ToObject<Guid>()).ToList());
		}

		/// <summary>
		/// Brings the guest's category bindings to exactly the given ids: bindings to other
		/// categories are deleted, and missing ones are added through a proxy loaded by id.
		/// Example: current {A, B} with ids [B, C] deletes A and adds C; an empty list removes
		/// every binding.
		/// </summary>
		private static void ApplyCategories(ISession session, Guest guest, IList<Guid> categoryIds)
		{
			var current = Repositories.GuestCategoryBinding.GetByGuest(session, guest, false).Select(b => b.GuestCategory).ToList();
			foreach (var category in current.Where(c => !categoryIds.Contains(c.Id)))
				Repositories.GuestCategoryBinding.DeleteBindingIfExists(session, guest, category);
			foreach (var categoryId in categoryIds.Where(id => current.All(c => c.Id != id)))
				Repositories.GuestCategoryBinding.AddBinding(session, guest, session.Load<GuestCategory>(categoryId));
		}

		/// <summary>
		/// A null failure means success and stamps LastExchangeDate, and a failure stamps
		/// LastFailDate. MaintenanceOnMain becomes true only for a 503 answer and is cleared
		/// otherwise. IsProblemProcessingRequest is true only when the server answered with a
		/// status, so it stays false after a success or a network failure.
		/// </summary>
		private void RecordExchange(Exception failure)
		{
			var mainServerFailure = failure as MainServerException;
			posServerState.MaintenanceOnMain = mainServerFailure?.StatusCode == HttpStatusCode.ServiceUnavailable;
			sessionManager.RunTransacted(session =>
			{
				var state = Repositories.ExchangeState.GetOrCreateExchangeState<SettingsExchangeState>(session);
				if (failure == null)
					state.LastExchangeDate = SystemTime.Now;
				else
					state.LastFailDate = SystemTime.Now;
				state.IsProblemProcessingRequest = mainServerFailure?.StatusCode != null;
			});
		}
	}
}
