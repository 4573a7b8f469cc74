// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): payments from and refills of balances.
using System;
using LoyaltyProgramEngine.Actions.Payment;
using LoyaltyProgramEngine.Context;

namespace LoyaltyProgramEngine.WalletOperations
{
	public interface IBalanceOperationInfo
	{
		Guid MarketingCampaignId { get; }
		IPaymentBalanceInfo BalanceInfo { get; }
	}

	public interface IPaymentFromBalanceInfo : IBalanceOperationInfo
	{
		PaymentLimit PaymentLimit { get; }
		bool NeedGuestVerification { get; }
		bool AllowMinusBalance { get; }
		bool IsOffline { get; }
		bool SendCustomSms { get; }
	}

	public class PaymentFromBalanceInfo : IPaymentFromBalanceInfo
	{
		public PaymentFromBalanceInfo(Guid marketingCampaignId, IPaymentBalanceInfo balanceInfo, PaymentLimit paymentLimit, bool isOffline, bool sendCustomSms,
			bool needGuestVerification, bool allowMinusBalance)
		{
			MarketingCampaignId = marketingCampaignId;
			BalanceInfo = balanceInfo;
			PaymentLimit = paymentLimit;
			IsOffline = isOffline;
			SendCustomSms = sendCustomSms;
			NeedGuestVerification = needGuestVerification;
			AllowMinusBalance = allowMinusBalance;
		}

		public Guid MarketingCampaignId { get; }
		public IPaymentBalanceInfo BalanceInfo { get; }
		public PaymentLimit PaymentLimit { get; }
		public bool NeedGuestVerification { get; }
		public bool AllowMinusBalance { get; }
		public bool IsOffline { get; }
		public bool SendCustomSms { get; }
	}

	public class RefillWalletInfo : IBalanceOperationInfo
	{
		public RefillWalletInfo(Guid marketingCampaignId, IPaymentBalanceInfo balanceInfo, decimal sum)
		{
			MarketingCampaignId = marketingCampaignId;
			BalanceInfo = balanceInfo;
			Sum = sum;
		}

		public Guid MarketingCampaignId { get; }
		public IPaymentBalanceInfo BalanceInfo { get; }
		public decimal Sum { get; }
	}
}
