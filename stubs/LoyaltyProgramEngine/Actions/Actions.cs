// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): the actions of a campaign.
using System;
using System.Linq;
using LoyaltyProgramEngine.Common;
using LoyaltyProgramEngine.Context;
using LoyaltyProgramEngine.Context.Counter;
using LoyaltyProgramEngine.Discounts;
using LoyaltyProgramEngine.Helpers;
using LoyaltyProgramEngine.Operations;
using LoyaltyProgramEngine.WalletOperations;

namespace LoyaltyProgramEngine.Actions
{
	public abstract class ActionBase
	{
		protected ActionBase(Guid id, string name)
		{
			Id = id;
			Name = name;
		}

		public Guid Id { get; }
		public string Name { get; }

		internal abstract void Apply(Calculation calculation, MarketingCampaignInfo campaign);
	}

	internal sealed class DiscountAction : ActionBase
	{
		private readonly DiscountActionSettings settings;

		public DiscountAction(Guid id, string name, DiscountActionSettings settings) : base(id, name)
		{
			this.settings = settings;
		}

		internal override void Apply(Calculation calculation, MarketingCampaignInfo campaign)
		{
			if (!calculation.DiscountsAllowed)
				return;

			var items = calculation.Context.Order.Items.Where(i => settings.Matches(i) && calculation.Rest(i) > 0).ToList();
			var rests = items.Select(calculation.Rest).ToList();
			var md = calculation.MinimumDenomination;
			var sums = settings.Percent > 0
				? rests.Select(r => DiscountCalculator.Round(r * Math.Min(settings.Percent, 100) / 100, md)).ToList()
				: DiscountCalculator.Distribute(Math.Min(settings.Sum, rests.Sum()), rests, md);
			calculation.AddDiscounts(campaign, Id, items, sums);
		}
	}

	internal sealed class BonusAccrualAction : ActionBase
	{
		private readonly BonusAccrualActionSettings settings;

		public BonusAccrualAction(Guid id, string name, BonusAccrualActionSettings settings) : base(id, name)
		{
			this.settings = settings;
		}

		internal override void Apply(Calculation calculation, MarketingCampaignInfo campaign)
		{
			var guest = calculation.Context.Guest;
			if (guest == null || campaign.WalletId == null)
				return;

			var wallet = calculation.Context.WalletOperator.GetWalletInfo(campaign.WalletId.Value);
			var baseSum = calculation.Context.Order.Items.Where(settings.Matches).Sum(calculation.Rest);
			var sum = DiscountCalculator.Round(baseSum * settings.Percent / 100, calculation.MinimumDenomination) + settings.Sum;
			if (wallet.ProgramType == ProgramType.Gifts)
				sum = decimal.Floor(sum);
			if (sum <= 0)
				return;

			var balance = calculation.GetBalance(wallet.Id) ?? new UserWalletInfo(Guid.Empty, wallet, 0);
			calculation.Add(campaign, new AddMoneyInWalletOperation(campaign.Id, guest.Id, wallet, sum, settings.SendCustomSms));
			calculation.Result.BalanceOperations.Add(new RefillWalletInfo(campaign.Id, balance, sum));
		}
	}

	internal sealed class ChangeGuestCategoryAction : ActionBase
	{
		private readonly ChangeGuestCategoryActionSettings settings;

		public ChangeGuestCategoryAction(Guid id, string name, ChangeGuestCategoryActionSettings settings) : base(id, name)
		{
			this.settings = settings;
		}

		internal override void Apply(Calculation calculation, MarketingCampaignInfo campaign)
		{
			var guest = calculation.Context.Guest;
			if (guest != null)
				calculation.Add(campaign, new ChangeGuestCategoryOperation(campaign.Id, Id, guest.Id, settings.CategoryId, settings.Mode));
		}
	}

	internal sealed class SendSmsAction : ActionBase
	{
		private readonly SendSmsActionSettings settings;

		public SendSmsAction(Guid id, string name, SendSmsActionSettings settings) : base(id, name)
		{
			this.settings = settings;
		}

		internal override void Apply(Calculation calculation, MarketingCampaignInfo campaign)
		{
			var guest = calculation.Context.Guest;
			if (guest != null && !string.IsNullOrEmpty(settings.Text) && SmsHelper.CanSendSms(campaign))
				calculation.Add(campaign, new SendSmsOperation(campaign.Id, guest.Id, settings.Text, settings.Ttl));
		}
	}

	internal sealed class ChangeCounterAction : ActionBase
	{
		private readonly ChangeCounterActionSettings settings;

		public ChangeCounterAction(Guid id, string name, ChangeCounterActionSettings settings) : base(id, name)
		{
			this.settings = settings;
		}

		internal override void Apply(Calculation calculation, MarketingCampaignInfo campaign)
		{
			var guest = calculation.Context.Guest;
			if (guest != null && settings.Diff != 0)
				calculation.Add(campaign, new ChangeCounterValueOperation(guest.Id, settings.CounterId, settings.Diff, campaign.Id));
		}
	}

	public static class CounterPeriodExtensions
	{
		public static DateTimeOffset Round(this DateTimeOffset value)
		{
			return new DateTimeOffset(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Offset);
		}

		public static DateTimeOffset SubtractPeriod(this DateTimeOffset value, CounterPeriod period)
		{
			switch (period)
			{
				case CounterPeriod.Day:
					return value.AddDays(-1);
				case CounterPeriod.Week:
					return value.AddDays(-7);
				case CounterPeriod.Month:
					return value.AddMonths(-1);
				case CounterPeriod.Year:
					return value.AddYears(-1);
				default:
					throw new ArgumentOutOfRangeException(nameof(period), period, null);
			}
		}
	}
}
