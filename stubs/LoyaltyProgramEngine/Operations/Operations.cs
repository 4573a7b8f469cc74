// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): the operations a loyalty result holds.
using System;
using LoyaltyProgramEngine.Context;

namespace LoyaltyProgramEngine.Operations
{
	public abstract class BaseOperation
	{
		protected BaseOperation(Guid marketingCampaignId)
		{
			MarketingCampaignId = marketingCampaignId;
		}

		public Guid MarketingCampaignId { get; }
	}

	public interface IDiscountOperation
	{
		Guid MarketingCampaignId { get; }
		Guid ActionId { get; }
		OrderItem OrderItem { get; }
		decimal DiscountSum { get; }
	}

	public class DiscountOperation : BaseOperation, IDiscountOperation
	{
		public DiscountOperation(Guid marketingCampaignId, Guid actionId, OrderItem orderItem, decimal discountSum)
			: base(marketingCampaignId)
		{
			ActionId = actionId;
			OrderItem = orderItem;
			DiscountSum = discountSum;
		}

		public Guid ActionId { get; }
		public OrderItem OrderItem { get; }
		public decimal DiscountSum { get; }
	}

	public class AddMoneyInWalletOperation : BaseOperation
	{
		public AddMoneyInWalletOperation(Guid marketingCampaignId, Guid guestId, WalletInfo wallet, decimal sum, bool sendCustomSms)
			: base(marketingCampaignId)
		{
			GuestId = guestId;
			Wallet = wallet;
			Sum = sum;
			SendCustomSms = sendCustomSms;
		}

		public Guid GuestId { get; }
		public WalletInfo Wallet { get; }
		public decimal Sum { get; }
		public bool SendCustomSms { get; }
	}

	public class ChangeGuestCategoryOperation : BaseOperation
	{
		public ChangeGuestCategoryOperation(Guid marketingCampaignId, Guid actionId, Guid guestId, Guid guestCategoryId, ChangeCategoryMode mode)
			: base(marketingCampaignId)
		{
			ActionId = actionId;
			GuestId = guestId;
			GuestCategoryId = guestCategoryId;
			Mode = mode;
		}

		public Guid ActionId { get; }
		public Guid GuestId { get; }
		public Guid GuestCategoryId { get; }
		public ChangeCategoryMode Mode { get; }

		public enum ChangeCategoryMode
		{
			Add,
			Delete
		}
	}

	public class SendSmsOperation : BaseOperation
	{
		public SendSmsOperation(Guid marketingCampaignId, Guid guestId, string smsText, TimeSpan smsTtl)
			: base(marketingCampaignId)
		{
			GuestId = guestId;
			SmsText = smsText;
			SmsTtl = smsTtl;
		}

		public Guid GuestId { get; }
		public string SmsText { get; }
		public TimeSpan SmsTtl { get; }
	}

	public class ChangeCounterValueOperation : BaseOperation
	{
		public ChangeCounterValueOperation(Guid guestId, Guid counterMetricId, decimal diff, Guid marketingCampaignId)
			: base(marketingCampaignId)
		{
			GuestId = guestId;
			CounterMetricId = counterMetricId;
			Diff = diff;
		}

		public Guid GuestId { get; }
		public Guid CounterMetricId { get; }
		public decimal Diff { get; }
	}

	public class CanPayFromBalanceOperation : BaseOperation
	{
		public CanPayFromBalanceOperation(Guid marketingCampaignId, Guid? userWalletId, string smsTemplate)
			: base(marketingCampaignId)
		{
			UserWalletId = userWalletId;
			SmsTemplate = smsTemplate;
		}

		public Guid? UserWalletId { get; }
		public string SmsTemplate { get; }
		public bool SendCustomSms => !string.IsNullOrEmpty(SmsTemplate);
	}

	public class ComboAvailableOperation : BaseOperation
	{
		public ComboAvailableOperation(Guid marketingCampaignId, Guid actionId, string name, Guid? category)
			: base(marketingCampaignId)
		{
			ActionId = actionId;
			Name = name;
			Category = category;
		}

		public Guid ActionId { get; }
		public string Name { get; }
		public Guid? Category { get; set; }
	}

	public class CalculateComboPriceResult
	{
		public CalculateComboPriceResult(decimal price, string error)
		{
			Price = price;
			Error = error;
		}

		public decimal Price { get; }
		public bool IsValid => Error == null;
		public string Error { get; }
	}
}
