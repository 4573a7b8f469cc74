/*
 * Applies loyalty engine operations produced for an order, through one NHibernate session given at
 * construction and shared by all overloads. Each Process overload loads the guest and related
 * entities by id. Depending on the operation, it refills a wallet, queues an SMS transaction,
 * adjusts a counter value, or adds or removes a guest category binding. Counter and category
 * changes are also recorded as transactions; category changes are recorded only when the binding
 * actually changed.
 */
using System;
using System.Linq;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Transaction;
using jalneLio.Common.Logging;
using LoyaltyProgramEngine.Operations;
using NHibernate;
using Quarimex.Pos.Host.Converter;
using jalneLio.Common;

namespace Quarimex.Pos.Host.Loyalty
{
	public class OperationProcessor
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(OperationProcessor));

		private readonly ISession session;

		public OperationProcessor(ISession session)
		{
			this.session = session;
		}

		public void Process(AddMoneyInWalletOperation operation, Guid orderId)
		{
			var guest = Repositories.Guest.GetById(session, operation.GuestId);
			var order = Repositories.Order.GetById(orderId);
			var wallet = Repositories.Wallet.GetById(session, operation.Wallet.Id);

			// An inactive wallet ends processing with a warning, before any user wallet is created
			// or refilled.
			if (!wallet.IsActive)
			{
				Log.Warn(string.Format("Skip processing AddMoneyInWalletOperation for order={0}, because program wallet={1} is not active.", orderId, wallet.Id));
				return;
			}

			// Gets the guest's wallet link, creating or restoring it when needed, so a refill
			// always has a target.
			var userWallet = Repositories.UserWallet.GetOrCreateOrRestore(session, guest, wallet);

			var refillCount = GetRefillCount(operation, wallet);
			// For gift programs the amount travels as a count and the sum is zero; otherwise the
			// count is null and the operation's sum is used. For example, Sum 3 in a gift program
			// gives count 3 and sum 0.
			var sum = refillCount != null ? decimal.Zero : operation.Sum;
			Repositories.UserWallet.RefillFromOrder(session, userWallet, operation.MarketingCampaignId, sum, refillCount, order, operation.SendCustomSms);
		}

		/// <summary>
		/// Returns null for any program type other than Gifts.
		/// </summary>
		private static int? GetRefillCount(AddMoneyInWalletOperation operation, Wallet wallet)
		{
			//Корректирует количество пополнений для шаблонного баланса
			int? refillCount = null;

			if (wallet.Program.ProgramType == ProgramType.Gifts)
			{
				// A fractional remainder rejects the sum, so 2.5 throws while 3.0 becomes 3.
				if (operation.Sum % decimal.One != decimal.Zero)
					throw new InvalidOperationException(string.Format("Expected int value to refill product count, but was {0}", operation.Sum));
				refillCount = decimal.ToInt32(operation.Sum);
			}
			return refillCount;
		}

		public void Process(SendSmsOperation operation, Guid orderId)
		{
			var guest = Repositories.Guest.GetById(session, operation.GuestId);
			// The SMS expires at creation time plus the operation's TTL; a two-hour TTL gives an
			// expiry two hours after the creation timestamp.
			var transaction = new SendSmsTransaction(guest, operation.SmsText, SystemTime.NowOffset.Add(operation.SmsTtl), SystemTime.NowOffset)
			{
				OrderId = orderId,
				MarketingCampaignId = operation.MarketingCampaignId
			};

			Repositories.Transaction.Add(session, transaction);
		}

		public void Process(ChangeCounterValueOperation operation, Guid orderId)
		{
			var guest = Repositories.Guest.GetById(session, operation.GuestId);

			// Reads the current value and writes it back with the diff added, e.g. 5 with a diff
			// of -2 becomes 3. The transaction then records the diff, not the new value.
			var currentCounterValue = Repositories.GuestLoyaltyCounterRepository.GetCounterValue(session, operation.GuestId, operation.CounterMetricId);
			Repositories.GuestLoyaltyCounterRepository.CreateOrUpdateCounterValue(session, operation.GuestId, operation.CounterMetricId, currentCounterValue + operation.Diff);

			var transaction = new ChangeCounterValueTransaction(guest, orderId, operation.CounterMetricId, operation.Diff, SystemTime.NowOffset);
			Repositories.Transaction.Add(session, transaction);
		}

		public void Process(ChangeGuestCategoryOperation operation, Guid orderId)
		{
			var guest = Repositories.Guest.GetById(session, operation.GuestId);
			var category = Repositories.GuestCategory.GetById(session, operation.GuestCategoryId);

			Transaction transaction;

			// Add and Delete return without a transaction when the binding call reports no change;
			// any other mode throws.
			switch (operation.Mode)
			{
				case ChangeGuestCategoryOperation.ChangeCategoryMode.Add:
					if (!Repositories.GuestCategoryBinding.AddBinding(session, guest, category))
					{
						return;
					}
					transaction = new SetGuestCategoryTransaction(guest, operation.GuestCategoryId, orderId, SystemTime.NowOffset,
						PosToEngineConverter.GetCategoryTransactionDescription(category.Name, operation.GuestCategoryId),
						operation.MarketingCampaignId,
						operation.ActionId);
					break;
				case ChangeGuestCategoryOperation.ChangeCategoryMode.Delete:
					if (!Repositories.GuestCategoryBinding.DeleteBindingIfExists(session, guest, category))
					{
						return;
					}
					transaction = new RemoveGuestCategoryTransaction(guest, operation.GuestCategoryId, orderId, SystemTime.NowOffset,
						PosToEngineConverter.GetCategoryTransactionDescription(category.Name, operation.GuestCategoryId),
						operation.MarketingCampaignId,
						operation.ActionId);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			transaction.Guest = guest;
			Repositories.Transaction.Add(session, transaction);
		}
	}
}
