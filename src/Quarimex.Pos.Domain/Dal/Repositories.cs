/*
 * NHibernate repositories of the POS domain, whose methods run in the ISession the caller passes.
 * CachingRepository keeps its GetAll list until it is reset. The TryGet lookups that return one
 * entity give the first match or null, and the includeDeleted flags go through NotDeleted, which
 * adds the not-deleted filter only when the flag is false. ProgramRepository removes external
 * programs together with the wallets, user wallets, campaign links and campaigns that point at
 * them. UserWalletRepository works out balances from the stored Balance plus the unsent
 * transactions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jalneLio.Common;
using jalneLio.Common.Domain.BO.DB;
using jalneLio.Common.Domain.DAL;
using NHibernate;
using NHibernate.Linq;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Certificate;
using Quarimex.Pos.Domain.BO.Counter;
using Quarimex.Pos.Domain.BO.Guests;
using Quarimex.Pos.Domain.BO.Transaction;

namespace Quarimex.Pos.Domain.Dal
{
	// GetAll is read once and shared until Repositories.ResetCachingRepositories.
	public class CachingRepository<T> : Repository<T> where T : class
	{
		/// <summary>
		/// Volatile, so a list stored or cleared by one thread is seen by the others; a null means
		/// the next GetAll reads the database again.
		/// </summary>
		private volatile IList<T> all;

		/// <summary>
		/// The first call loads through the session it is given, and later calls return that same
		/// list whatever session they pass.
		/// </summary>
		public override IList<T> GetAll(ISession session) => all ?? (all = base.GetAll(session));

		public void Reset() => all = null;
	}

	public class GuestRepository : Repository<Guest>, IGuestRepository
	{
		public Guest TryGetByFindFaceId(ISession session, string findFaceId) =>
			session.Query<Guest>().FirstOrDefault(g => g.FindFaceId == findFaceId && !g.IsDeleted);

		/// <summary>
		/// With includeDeleted the first guest with the phone is returned even if deleted;
		/// otherwise deleted guests are skipped.
		/// </summary>
		public Guest TryGetByPhone(ISession session, string phone, bool includeDeleted) =>
			session.Query<Guest>().Where(g => g.Phone == phone).NotDeleted(includeDeleted, g => !g.IsDeleted).FirstOrDefault();

		public Guest TryGetByEmail(ISession session, string email) =>
			session.Query<Guest>().FirstOrDefault(g => g.Email == email && !g.IsDeleted);
	}

	public class MagnetCardRepository : Repository<MagnetCard>
	{
		public GuestIdWithCard TryGetGuestIdByTrack(ISession session, string track, bool includeDeleted) =>
			Find(session, c => c.Track == track, includeDeleted).FirstOrDefault();

		public IList<GuestIdWithCard> GetGuestIdsByNumber(ISession session, string number, bool includeDeleted) =>
			Find(session, c => c.Number == number, includeDeleted).ToList();

		public IList<MagnetCard> GetActiveCardsByGuest(ISession session, Guid guestId) =>
			session.Query<MagnetCard>().Where(c => c.Guest.Id == guestId && !c.IsDeleted).ToList();

		/// <summary>
		/// Not deleted means that neither the card nor its guest is deleted, and the projection
		/// returns only the guest id, track and number.
		/// </summary>
		private static IQueryable<GuestIdWithCard> Find(ISession session, System.Linq.Expressions.Expression<Func<MagnetCard, bool>> filter, bool includeDeleted) =>
			session.Query<MagnetCard>().Where(filter).NotDeleted(includeDeleted, c => !c.IsDeleted && !c.Guest.IsDeleted)
				.Select(c => new GuestIdWithCard { GuestId = c.Guest.Id, Track = c.Track, Number = c.Number });
	}

	public class GuestCategoryBindingRepository : Repository<GuestCategoryBinding>
	{
		/// <summary>
		/// Without includeDeleted, bindings to deleted categories are dropped, and the guest's own
		/// deleted flag is not checked.
		/// </summary>
		public IList<GuestCategoryBinding> GetByGuest(ISession session, Guest guest, bool includeDeleted) =>
			session.Query<GuestCategoryBinding>().Where(b => b.Guest == guest).NotDeleted(includeDeleted, b => !b.GuestCategory.IsDeleted).ToList();

		// false when the guest has the category already
		public bool AddBinding(ISession session, Guest guest, GuestCategory category)
		{
			// Checks by guest and category ids, so adding the same pair twice saves only one
			// binding.
			if (Find(session, guest, category) != null)
				return false;
			session.Save(new GuestCategoryBinding { Guest = guest, GuestCategory = category });
			return true;
		}

		public bool DeleteBindingIfExists(ISession session, Guest guest, GuestCategory category)
		{
			var binding = Find(session, guest, category);
			if (binding != null)
				session.Delete(binding);
			// True only when a binding was found and deleted.
			return binding != null;
		}

		private static GuestCategoryBinding Find(ISession session, Guest guest, GuestCategory category) =>
			session.Query<GuestCategoryBinding>().FirstOrDefault(b => b.Guest.Id == guest.Id && b.GuestCategory.Id == category.Id);
	}

	public class CertificateRepository : Repository<Certificate>
	{
		public Certificate TryGetByNumber(ISession session, string number) =>
			session.Query<Certificate>().FirstOrDefault(c => c.Number == number);

		public Certificate TryGetUsableById(ISession session, Guid id) =>
			TryGetById(session, id) is Certificate certificate && certificate.CanBeUsed ? certificate : null;
	}

	public class RemovedCoupons
	{
		public int HardDeletedCount { get; set; }

		public Guid? LastProcessedId { get; set; }
	}

	public class CouponRepository : Repository<BO.Coupon.Coupon>
	{
		public BO.Coupon.Coupon TryGetByNumber(ISession session, string number) =>
			session.Query<BO.Coupon.Coupon>().FirstOrDefault(c => c.Number == number);

		// Physically deletes the next batch of the deleted coupons (in the order of their ids) after lastProcessedId.
		public RemovedCoupons RemoveDeleted(ISession session, int batchSize, Guid? lastProcessedId)
		{
			// Takes ids in ascending order after the last one processed, so each call picks up
			// where the previous one stopped.
			var ids = session.CreateQuery("select c.Id from Coupon c where c.IsDeleted = true and c.Id > :last order by c.Id")
				.SetGuid("last", lastProcessedId ?? Guid.Empty).SetMaxResults(batchSize).List<Guid>();
			if (ids.Count > 0)
				session.CreateQuery("delete from Coupon c where c.Id in (:ids)").SetParameterList("ids", ids).ExecuteUpdate();
			// With no ids left, the count is 0 and lastProcessedId comes back unchanged, which a
			// caller can take as the end. For example, with batchSize 100 and 130 deleted coupons,
			// the first call removes 100 and returns the 100th id, the second removes 30, and the
			// third returns 0.
			return new RemovedCoupons { HardDeletedCount = ids.Count, LastProcessedId = ids.Count > 0 ? ids.Last() : lastProcessedId };
		}
	}

	public class ProgramRepository : Repository<Program>
	{
		// the POS's own (external) programs saved before the date, with their wallets and campaigns
		public int DeleteExternalProgramsBeforeDate(ISession session, DateTime date) =>
			Delete(session, session.Query<Program>().Where(p => p.ExternalRevision != null && p.ExternalSavedOn < date).ToList());

		public int DeleteAllExternalPrograms(ISession session) =>
			Delete(session, session.Query<Program>().Where(p => p.ExternalRevision != null).ToList());

		/// <summary>
		/// Null when there is no external program.
		/// </summary>
		public long? GetExternalProgramsMaxRevision(ISession session) =>
			session.Query<Program>().Max(p => p.ExternalRevision);

		private static int Delete(ISession session, IList<Program> programs)
		{
			// Dependents go first: the campaigns, then the campaign-to-wallet links and user
			// wallets found by the wallet ids, then the wallets, and finally the program.
			foreach (var program in programs)
			{
				var wallets = session.Query<Wallet>().Where(w => w.Program == program).ToList();
				var walletIds = wallets.Select(w => w.Id).ToList();
				session.Query<MarketingCampaign>().Where(c => c.Program == program).ToList().ForEach(session.Delete);
				session.Query<MarketingCampaignToWalletBinding>().Where(b => walletIds.Contains(b.WalletId)).ToList().ForEach(session.Delete);
				session.Query<UserWallet>().Where(uw => walletIds.Contains(uw.Wallet.Id)).ToList().ForEach(session.Delete);
				wallets.ForEach(session.Delete);
				session.Delete(program);
			}
			// the deletions go first, so that programs of the same ids can be saved again in this session
			session.Flush();
			// Counts programs only, not the wallets and campaigns deleted with them.
			return programs.Count;
		}
	}

	public class WalletRepository : CachingRepository<Wallet>
	{
		public IList<Wallet> TryGetActiveByProgramType(ISession session, ProgramType programType) =>
			GetAll(session).Where(w => w.IsActive && w.Program?.ProgramType == programType).ToList();
	}

	public class WalletBalance
	{
		public Guid UserWalletId { get; set; }

		public Wallet Wallet { get; set; }

		public decimal Balance { get; set; }
	}

	public class UserWalletRepository : Repository<UserWallet>
	{
		public UserWallet GetOrCreateOrRestore(ISession session, Guest guest, Wallet wallet)
		{
			// Also matches deleted user wallets, so a deleted one is revived rather than
			// duplicated, and a new one starts with Balance 0.
			var userWallet = session.Query<UserWallet>().FirstOrDefault(uw => uw.Guest.Id == guest.Id && uw.Wallet.Id == wallet.Id);
			if (userWallet == null)
			{
				userWallet = new UserWallet { Guest = guest, Wallet = wallet };
				session.Save(userWallet);
			}
			// Set on both paths, after Save for a new wallet, and the session writes the change on
			// flush.
			userWallet.IsDeleted = false;
			return userWallet;
		}

		public UserWallet GetNotDeleted(ISession session, Guest guest, Guid walletId) =>
			session.Query<UserWallet>().FirstOrDefault(uw => uw.Guest.Id == guest.Id && uw.Wallet.Id == walletId && !uw.IsDeleted);

		// the balance that the main server knows plus the transactions not sent to it yet
		public decimal GetAccurateBalance(ISession session, UserWallet userWallet) =>
			userWallet.Balance + session.Query<BO.Transaction.Transaction>()
				.Where(t => !t.IsSent && t.Wallet.Id == userWallet.Wallet.Id && t.Guest.Id == userWallet.Guest.Id && t.CertificateId == null)
				.ToList().Sum(t => t.Count ?? t.Sum);

		public IList<WalletBalance> GetGuestWalletsBalance(ISession session, Guest guest) =>
			session.Query<UserWallet>().Where(uw => uw.Guest.Id == guest.Id && !uw.IsDeleted).ToList()
				.Select(uw => new WalletBalance { UserWalletId = uw.Id, Wallet = uw.Wallet, Balance = GetAccurateBalance(session, uw) }).ToList();

		public void RefillFromOrder(ISession session, UserWallet userWallet, Guid? marketingCampaignId, decimal sum, int? count, PosOrder order, bool sendCustomSms)
		{
			// Only records the transaction and leaves Balance unchanged, so the refill is seen
			// only through GetAccurateBalance while it is unsent.
			session.Save(new RefillWalletFromOrderTransaction
			{
				CreatedOn = SystemTime.NowOffset,
				OrderId = order.Id,
				Guest = userWallet.Guest,
				Wallet = userWallet.Wallet,
				Sum = sum,
				Count = count,
				MarketingCampaignId = marketingCampaignId,
				SendCustomSms = sendCustomSms
			});
		}
	}

	public class MarketingCampaignToWalletBindingRepository : Repository<MarketingCampaignToWalletBinding>
	{
		public Guid[] GetMarketingCampaignsByWalletIds(ISession session, Guid[] walletIds) =>
			session.Query<MarketingCampaignToWalletBinding>().Where(b => walletIds.Contains(b.WalletId)).Select(b => b.MarketingCampaignId).Distinct().ToArray();
	}

	public class PosClientInfoRepository : Repository<PosClientInfo>
	{
		public PosClientInfo TryGetByTerminal(ISession session, string terminalId) =>
			session.Query<PosClientInfo>().FirstOrDefault(c => c.TerminalId == terminalId);
	}

	public class ExchangeStateRepository : Repository<BO.ExchangeState.ExchangeState>
	{
		public T GetOrCreateExchangeState<T>(ISession session) where T : BO.ExchangeState.ExchangeState, new()
		{
			// Keeps one row per state type: the first is returned, or a new one is saved when
			// there is none.
			var state = session.Query<T>().FirstOrDefault();
			if (state == null)
			{
				state = new T();
				session.Save(state);
			}
			return state;
		}
	}

	public class GuestLoyaltyCounterRepository : Repository<GuestLoyaltyCounter>
	{
		public decimal GetCounterValue(ISession session, Guid guestId, Guid counterId) =>
			Find(session, guestId, counterId)?.Value ?? decimal.Zero;

		public void CreateOrUpdateCounterValue(ISession session, Guid guestId, Guid counterId, decimal value)
		{
			var counter = Find(session, guestId, counterId);
			if (counter == null)
				session.Save(new GuestLoyaltyCounter { GuestId = guestId, CounterId = counterId, Value = value });
			else
				counter.Value = value;
		}

		private static GuestLoyaltyCounter Find(ISession session, Guid guestId, Guid counterId) =>
			session.Query<GuestLoyaltyCounter>().FirstOrDefault(c => c.GuestId == guestId && c.CounterId == counterId);
	}

	public class CounterRepository<TParentEntity> : ICounterRepository<decimal, TParentEntity> where TParentEntity : Entity
	{
		public TParentEntity GetParentEntity(ISession session, Guid id) => session.Get<TParentEntity>(id);

		public decimal GetCounterValue(ISession session, TParentEntity parentEntity, CounterMetric metric, CounterPeriod period) =>
			session.Query<Counter>().Where(c => c.ParentId == parentEntity.Id && c.Metric == metric && c.Period == period)
				.Select(c => c.Value).ToList().FirstOrDefault();
	}

	internal static class QueryExtensions
	{
		public static IQueryable<T> NotDeleted<T>(this IQueryable<T> query, bool includeDeleted, System.Linq.Expressions.Expression<Func<T, bool>> notDeleted) =>
			includeDeleted ? query : query.Where(notDeleted);
	}
}
