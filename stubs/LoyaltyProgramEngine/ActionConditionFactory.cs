// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): builds conditions and actions
// from their stored kind and JSON settings (see Common/Settings.cs).
using System;
using System.Linq;
using LoyaltyProgramEngine.Actions;
using LoyaltyProgramEngine.Actions.Payment;
using LoyaltyProgramEngine.Common;
using Newtonsoft.Json;

namespace LoyaltyProgramEngine
{
	public static class ActionConditionFactory
	{
		public static ActionConditionsBinding GetBinding(IActionConditionsBindingSettings binding, MarketingCampaignInfo campaignInfo)
		{
			return new ActionConditionsBinding(binding.Id, campaignInfo,
				(binding.Conditions ?? Enumerable.Empty<IConditionSettings>()).Select(GetCondition).ToList(),
				(binding.Actions ?? Enumerable.Empty<IActionSettings>()).Select(GetAction).ToList());
		}

		public static ActionBase GetAction(IActionSettings action)
		{
			switch (action.Kind)
			{
				case ActionKinds.Discount:
					return new DiscountAction(action.Id, action.Name, Parse<DiscountActionSettings>(action.Settings));
				case ActionKinds.BonusAccrual:
					return new BonusAccrualAction(action.Id, action.Name, Parse<BonusAccrualActionSettings>(action.Settings));
				case ActionKinds.PaymentFromBalance:
					return new PaymentAction(action.Id, action.Name, Parse<PaymentActionSettings>(action.Settings));
				case ActionKinds.ChangeGuestCategory:
					return new ChangeGuestCategoryAction(action.Id, action.Name, Parse<ChangeGuestCategoryActionSettings>(action.Settings));
				case ActionKinds.SendSms:
					return new SendSmsAction(action.Id, action.Name, Parse<SendSmsActionSettings>(action.Settings));
				case ActionKinds.ChangeCounter:
					return new ChangeCounterAction(action.Id, action.Name, Parse<ChangeCounterActionSettings>(action.Settings));
				case ActionKinds.Combo:
					return new ComboAction(action.Id, action.Name, Parse<ComboActionSettings>(action.Settings));
				default:
					throw new NotSupportedException($"Action {action.Id} has unknown kind '{action.Kind}'.");
			}
		}

		private static Condition GetCondition(IConditionSettings condition)
		{
			switch (condition.Kind)
			{
				case ConditionKinds.Always:
					return new Condition(c => true);
				case ConditionKinds.OrderSum:
				{
					var settings = Parse<OrderSumConditionSettings>(condition.Settings);
					return new Condition(c => c.Order.Sum >= settings.MinSum);
				}
				case ConditionKinds.OrderContainsProduct:
				{
					var settings = Parse<OrderContainsProductConditionSettings>(condition.Settings);
					return new Condition(c => c.Order.Items.Where(settings.Matches).Sum(i => i.Amount) >= settings.MinAmount);
				}
				case ConditionKinds.GuestCategory:
				{
					var settings = Parse<GuestCategoryConditionSettings>(condition.Settings);
					return new Condition(c => c.Guest != null && c.Guest.Categories.Any(gc => gc.Id == settings.CategoryId));
				}
				case ConditionKinds.ManualCondition:
				{
					var id = condition.Id;
					return new Condition(c => c.ActivatedManualConditions.Contains(id));
				}
				case ConditionKinds.CouponSeries:
				{
					var settings = Parse<CouponSeriesConditionSettings>(condition.Settings);
					return new Condition(c => c.Coupons.Any(coupon => coupon.SeriesId == settings.SeriesId));
				}
				default:
					throw new NotSupportedException($"Condition {condition.Id} has unknown kind '{condition.Kind}'.");
			}
		}

		private static T Parse<T>(string json) where T : new()
		{
			return string.IsNullOrWhiteSpace(json) ? new T() : JsonConvert.DeserializeObject<T>(json) ?? new T();
		}
	}
}
