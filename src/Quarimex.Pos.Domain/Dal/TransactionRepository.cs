/*
 * Queries and changes the POS's loyalty transactions through an NHibernate session that the caller
 * supplies; the caller also owns the database transaction and the flush. Order-scoped queries
 * start from ByOrder. Several filters on guest, wallet or program type run in memory after ToList.
 * Unconfirmed transactions are either deleted or rebuilt as their base type by
 * ConfirmTransactions, while ResetTransaction cancels confirmed ones with an opposite entry.
 * GetNotExported and MarkExported page through unsent rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jalneLio.Common;
using jalneLio.Common.Domain.DAL;
using NHibernate;
using NHibernate.Linq;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Transaction;

namespace Quarimex.Pos.Domain.Dal
{
	// "Not sent": not exported to the main server yet; "not reset": not cancelled; "unconfirmed": of an order not closed yet.
	public class TransactionRepository : Repository<Transaction>
	{
		public IList<Transaction> GetAllByOrderId(ISession session, Guid orderId) => ByOrder<Transaction>(session, orderId).ToList();

		/// <summary>
		/// A reset close transaction does not count, so an order whose only close was reset is
		/// treated as open again.
		/// </summary>
		public bool IsOrderClosed(ISession session, Guid orderId) => ByOrder<CloseOrderTransaction>(session, orderId).Any(t => !t.IsReset);

		public bool CheckIfExistsByOrderId<T>(ISession session, Guid orderId) where T : Transaction => ByOrder<T>(session, orderId).Any();

		public void ClearUnconfirmedTransactions(ISession session, Guid orderId, bool deletePayFromBalanceTransactions)
		{
			// With the flag false, pay-from-balance transactions survive; every other unconfirmed
			// transaction of the order is deleted one by one.
			foreach (var transaction in Unconfirmed(session, orderId).Where(t => deletePayFromBalanceTransactions || !(t is PayFromBalanceTransaction)))
				session.Delete(transaction);
		}

		// Replaces each unconfirmed transaction of the order with its confirmed kind (the guest set to the order's guest).
		public int ConfirmTransactions(ISession session, Guid orderId, Guest guest)
		{
			var unconfirmed = Unconfirmed(session, orderId);
			foreach (var transaction in unconfirmed)
			{
				// This step relies on every unconfirmed transaction type deriving directly from
				// its confirmed type. Activator's nonPublic flag lets it use a non-public
				// parameterless constructor.
				var confirmedType = transaction.GetType().BaseType;
				var confirmed = (Transaction)Activator.CreateInstance(confirmedType, true);
				// Id is skipped so that Save gives the copy its own id rather than the deleted
				// row's, and IsUnconfirmed keeps the new object's value.
				foreach (var property in confirmedType.GetProperties().Where(p => p.CanWrite && p.Name != nameof(Transaction.Id) && p.Name != nameof(Transaction.IsUnconfirmed)))
					property.SetValue(confirmed, property.GetValue(transaction));
				// A null guest keeps the guest the transaction already had.
				confirmed.Guest = guest ?? transaction.Guest;
				// The old row is deleted before the copy is saved, so the session ends up with
				// exactly one row per transaction.
				session.Delete(transaction);
				session.Save(confirmed);
			}
			// Returns how many transactions were replaced, which is 0 when the order has none
			// unconfirmed.
			return unconfirmed.Count;
		}

		// An unconfirmed transaction is dropped; another one is marked reset and cancelled by a transaction of the opposite sum.
		public void ResetTransaction(ISession session, IPosTransaction transaction)
		{
			// The cast throws if an IPosTransaction implementation that is not a Transaction is
			// passed in.
			var original = (Transaction)transaction;
			if (original.IsUnconfirmed)
			{
				session.Delete(original);
				return;
			}
			original.IsReset = true;
			// The cancel entry negates the amounts. A transaction with Sum 150 and Count 3 gets a
			// cancel entry with Sum -150 and Count -3, and a null Count stays null.
			session.Save(new CancelTransaction
			{
				CancelledTransaction = original,
				CreatedOn = SystemTime.NowOffset,
				OrderId = original.OrderId,
				Guest = original.Guest,
				CertificateId = original.CertificateId,
				Wallet = original.Wallet,
				Sum = -original.Sum,
				Count = -original.Count,
				MarketingCampaignId = original.MarketingCampaignId,
				ActionId = original.ActionId
			});
		}

		// certificateId: the certificate of the order, whose payments count too
		public IList<IPayFromBalanceTransaction> GetNotResetPayFromBalanceTransactions(ISession session, Guest guest, Guid? certificateId, Guid orderId) =>
			ByOrder<PayFromBalanceTransaction>(session, orderId).Where(t => !t.IsReset).ToList()
				.Where(t => guest != null && t.Guest?.Id == guest.Id || certificateId != null && t.CertificateId == certificateId)
				.Cast<IPayFromBalanceTransaction>().ToList();

		/// <summary>
		/// Only this guest's refills for this order count. Guest must not be null because its Id is
		/// read.
		/// </summary>
		public IList<RefillWalletFromOrderTransaction> GetNotResetRefillWalletFromOrderTransactions(ISession session, Guest guest, Guid orderId) =>
			ByOrder<RefillWalletFromOrderTransaction>(session, orderId).Where(t => !t.IsReset && t.Guest.Id == guest.Id).ToList();

		/// <summary>
		/// Counts across every order, for the guest and wallet of the given user wallet.
		/// </summary>
		public int GetNotResetNotSentRefillWalletFromOrderTransactionsCount(ISession session, UserWallet userWallet) =>
			session.Query<RefillWalletFromOrderTransaction>()
				.Count(t => !t.IsReset && !t.IsSent && t.Guest.Id == userWallet.Guest.Id && t.Wallet.Id == userWallet.Wallet.Id);

		// since: the orders closed from that moment on (all when null)
		public decimal GetNotResetNotSentCloseOrderTransactionsSum(ISession session, Guest guest, DateTimeOffset? since) =>
			NotSentCloseOrders(session, guest).Where(t => !t.IsReset && (since == null || t.CreatedOn >= since)).Sum(t => t.Sum);

		/// <summary>
		/// Uses the same filter as the sum above, so the two always describe the same set of
		/// transactions.
		/// </summary>
		public int GetNotResetNotSentCloseOrderTransactionsCount(ISession session, Guest guest, DateTimeOffset? since) =>
			NotSentCloseOrders(session, guest).Count(t => !t.IsReset && (since == null || t.CreatedOn >= since));

		/// <summary>
		/// Reset transactions are included here. The nullable cast makes the result null, not an
		/// exception, when the guest has no unsent close transactions.
		/// </summary>
		public DateTimeOffset? GetNotSentLastCloseOrderDate(ISession session, Guest guest) =>
			NotSentCloseOrders(session, guest).Max(t => (DateTimeOffset?)t.CreatedOn);

		public DateTimeOffset? GetNotSentFirstCloseOrderDate(ISession session, Guest guest) =>
			NotSentCloseOrders(session, guest).Min(t => (DateTimeOffset?)t.CreatedOn);

		// the payments of the order (negative), in items for the integer wallets
		public decimal GetPayFromWalletTransactionsSumOrCount(ISession session, Guid orderId, ProgramType? programType, Guid? walletId = null) =>
			ByOrder<PayFromBalanceTransaction>(session, orderId).Where(t => !t.IsReset).ToList()
				.Where(t => (programType == null || t.Wallet?.Program?.ProgramType == programType) && (walletId == null || t.Wallet?.Id == walletId))
				.Sum(t => t.Count ?? t.Sum);

		/// <summary>
		/// Only rows with a wallet are summed. Reset and unconfirmed rows are included, and their
		/// sums keep their stored signs.
		/// </summary>
		public decimal GetNotSentCertificateTransactionsSum(ISession session, BO.Certificate.Certificate certificate) =>
			session.Query<Transaction>().Where(t => !t.IsSent && t.CertificateId == certificate.Id && t.Wallet != null).ToList().Sum(t => t.Sum);

		/// <summary>
		/// Oldest first and at most maxCount rows, so repeated calls after MarkExported move
		/// forward through the backlog. Unconfirmed rows are never returned.
		/// </summary>
		public IList<Transaction> GetNotExported(ISession session, int maxCount) =>
			session.Query<Transaction>().Where(t => !t.IsSent && !t.IsUnconfirmed).OrderBy(t => t.CreatedOn).Take(maxCount).ToList();

		public void MarkExported(ISession session, IEnumerable<Guid> ids)
		{
			// Ids are grouped by index divided by 500, so 1200 ids become batches of 500, 500 and
			// 200. This keeps each Contains query's id list bounded.
			foreach (var batch in ids.Select((id, i) => (id, i)).GroupBy(x => x.i / 500, x => x.id))
			{
				var batchIds = batch.ToList();
				// Ids that match no row are ignored. The flag change reaches the database when the
				// caller's session flushes.
				foreach (var transaction in session.Query<Transaction>().Where(t => batchIds.Contains(t.Id)))
					transaction.IsSent = true;
			}
		}

		private static IQueryable<T> ByOrder<T>(ISession session, Guid orderId) where T : Transaction =>
			session.Query<T>().Where(t => t.OrderId == orderId);

		/// <summary>
		/// The list is materialized so that callers can delete while looping over it and read its
		/// Count afterwards.
		/// </summary>
		private static IList<Transaction> Unconfirmed(ISession session, Guid orderId) =>
			ByOrder<Transaction>(session, orderId).Where(t => t.IsUnconfirmed).ToList();

		private static IEnumerable<CloseOrderTransaction> NotSentCloseOrders(ISession session, Guest guest) =>
			session.Query<CloseOrderTransaction>().Where(t => !t.IsSent && t.Guest.Id == guest.Id).ToList();
	}
}
