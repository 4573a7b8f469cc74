// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): payment from a wallet or
// certificate balance, its limit and the offline (overdraft) status.
using System;
using System.Collections.Generic;
using System.Linq;
using LoyaltyProgramEngine.Common;
using LoyaltyProgramEngine.Context;
using LoyaltyProgramEngine.Discounts;
using LoyaltyProgramEngine.Operations;
using LoyaltyProgramEngine.WalletOperations;

namespace LoyaltyProgramEngine.Actions.Payment
{
	internal sealed class PaymentAction : ActionBase
	{
		private readonly PaymentActionSettings settings;

		public PaymentAction(Guid id, string name, PaymentActionSettings settings) : base(id, name)
		{
			this.settings = settings;
		}

		internal override void Apply(Calculation calculation, MarketingCampaignInfo campaign)
		{
			var context = calculation.Context;
			if (campaign.WalletId == null || !context.ApplicableMarketingCampaignIds.Contains(campaign.Id))
				return;

			var balance = calculation.GetBalance(campaign.WalletId.Value);
			if (balance == null || !balance.Wallet.IsActive)
				return;

			var status = context.GetOfflineStatus?.Invoke();
			var overdraft = status != null && status.IsOverdraftAllowed;
			if (status != null && status.IsOffline && !overdraft)
			{
				context.LogFailedPayment($"Offline period is over: payment from wallet {balance.Wallet.Id} for order {context.Order.Id} is limited by the balance.");
			}

			var maskItems = context.OrderItems.Where(u => settings.Matches(u.SourceItem) && u.SumToPay > 0).ToList();
			var isInteger = balance.Wallet.ProgramType == ProgramType.BonusProgram;
			var count = 0;
			decimal sum;
			if (isInteger)
			{
				count = maskItems.Count;
				if (!overdraft && !settings.AllowMinusBalance)
					count = Math.Min(count, (int)decimal.Floor(Math.Max(balance.Balance, 0)));
				if (settings.MaxCount.HasValue)
					count = Math.Min(count, settings.MaxCount.Value);
				sum = maskItems.Select(u => u.SumToPay).OrderByDescending(s => s).Take(count).Sum();
			}
			else
			{
				sum = DiscountCalculator.Floor(maskItems.Sum(u => u.SumToPay) * settings.MaxPercent / 100, calculation.MinimumDenomination);
				if (settings.MaxSum.HasValue)
					sum = Math.Min(sum, settings.MaxSum.Value);
				if (!overdraft && !settings.AllowMinusBalance)
					sum = Math.Min(sum, balance.Balance);
			}
			if (sum <= 0)
				return;

			var payment = new PaymentFromBalanceInfo(campaign.Id, balance, new PaymentLimit(sum, count, isInteger, maskItems), overdraft,
				!string.IsNullOrEmpty(settings.SmsTemplate), settings.NeedGuestVerification, settings.AllowMinusBalance);
			calculation.Result.Payments.Add(payment);
			calculation.Result.BalanceOperations.Add(payment);
			var userWalletId = balance.BalanceSourceType == BalanceSourceType.UserWallet ? balance.Id : (Guid?)null;
			calculation.Add(campaign, new CanPayFromBalanceOperation(campaign.Id, userWalletId, settings.SmsTemplate));
		}
	}

	public class PaymentLimit
	{
		public PaymentLimit(decimal sum, int count, bool isInteger, IList<LoyaltyOrderItem> maskItems)
		{
			Sum = sum;
			Count = count;
			IsInteger = isInteger;
			MaskItems = maskItems;
		}

		public decimal Sum { get; }
		public int Count { get; }
		public bool IsInteger { get; }
		public IList<LoyaltyOrderItem> MaskItems { get; }
	}

	public class MostExpensiveDistributeIntegerPaymentStrategy
	{
		// Сколько самых дорогих единиц из маски (начиная с самой дорогой) затрагивает оплата суммой paySum.
		public int GetAmountByPaySum(IEnumerable<LoyaltyOrderItem> maskItems, decimal paySum)
		{
			var count = 0;
			foreach (var price in maskItems.Select(u => u.SumToPay).OrderByDescending(p => p))
			{
				if (paySum <= 0)
					break;
				paySum -= price;
				count++;
			}
			return count;
		}
	}

	public class OfflineStatus
	{
		private OfflineStatus(bool isOffline, bool isOverdraftAllowed)
		{
			IsOffline = isOffline;
			IsOverdraftAllowed = isOverdraftAllowed;
		}

		public bool IsOffline { get; }

		// Оффлайн не дольше offlineThreshold + offlinePeriod: оплата сверх известного баланса разрешена.
		public bool IsOverdraftAllowed { get; }

		public static OfflineStatus Create(DateTime? lastExchange, TimeSpan offlineThreshold, TimeSpan offlinePeriod, DateTime? lastFailDate,
			bool isProblemProcessingRequest, bool isFirstTime, bool maintenanceOnMain)
		{
			if (isFirstTime)
				return new OfflineStatus(false, false);

			var now = lastExchange?.Kind == DateTimeKind.Utc ? DateTime.UtcNow : DateTime.Now;
			var silence = now - lastExchange;
			var lastFailed = lastFailDate != null && (lastExchange == null || lastFailDate > lastExchange);
			var isOffline = maintenanceOnMain || isProblemProcessingRequest || lastFailed && (silence == null || silence > offlineThreshold);
			return new OfflineStatus(isOffline, isOffline && silence <= offlineThreshold + offlinePeriod);
		}
	}
}
