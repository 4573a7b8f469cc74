// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry):
// the stored forms of conditions, actions and their bindings that the Domain's campaign classes carry.
using System;
using System.Collections.Generic;
using LoyaltyProgramEngine.Actions;
using LoyaltyProgramEngine.Context;
using LoyaltyProgramEngine.Operations;
using Newtonsoft.Json;

namespace LoyaltyProgramEngine.Common
{
	// Kind: one of ConditionKinds / ActionKinds; Settings: the JSON of that kind's settings class below ("" or null = defaults).
	public interface IConditionSettings
	{
		Guid Id { get; }
		string Kind { get; }
		string Settings { get; }
	}

	public interface IActionSettings
	{
		Guid Id { get; }
		string Name { get; }
		string Kind { get; }
		string Settings { get; }
	}

	public interface IActionConditionsBindingSettings
	{
		Guid Id { get; }
		int Priority { get; }
		IEnumerable<IConditionSettings> Conditions { get; }
		IEnumerable<IActionSettings> Actions { get; }
	}

	public static class ConditionKinds
	{
		public const string Always = "Always";
		public const string OrderSum = "OrderSum";
		public const string OrderContainsProduct = "OrderContainsProduct";
		public const string GuestCategory = "GuestCategory";
		public const string ManualCondition = "ManualCondition";
		public const string CouponSeries = "CouponSeries";
	}

	public static class ActionKinds
	{
		public const string Discount = "Discount";
		public const string BonusAccrual = "BonusAccrual";
		public const string PaymentFromBalance = "PaymentFromBalance";
		public const string ChangeGuestCategory = "ChangeGuestCategory";
		public const string SendSms = "SendSms";
		public const string ChangeCounter = "ChangeCounter";
		public const string Combo = "Combo";
	}

	// Пустые списки — подходит любая позиция заказа.
	public class ProductFilterSettings
	{
		public List<string> ProductCodes { get; set; } = new List<string>();
		public List<string> ProductCategories { get; set; } = new List<string>();

		public bool Matches(OrderItem item)
		{
			var codes = ProductCodes ?? new List<string>();
			var categories = ProductCategories ?? new List<string>();
			return codes.Count == 0 && categories.Count == 0 || codes.Contains(item.ProductCode) || categories.Contains(item.ProductCategory);
		}
	}

	public class OrderSumConditionSettings
	{
		public decimal MinSum { get; set; }
	}

	public class OrderContainsProductConditionSettings : ProductFilterSettings
	{
		public decimal MinAmount { get; set; } = 1;
	}

	public class GuestCategoryConditionSettings
	{
		public Guid CategoryId { get; set; }
	}

	public class CouponSeriesConditionSettings
	{
		public Guid SeriesId { get; set; }
	}

	public class DiscountActionSettings : ProductFilterSettings
	{
		public decimal Percent { get; set; }
		public decimal Sum { get; set; }
	}

	public class BonusAccrualActionSettings : ProductFilterSettings
	{
		public decimal Percent { get; set; }
		public decimal Sum { get; set; }
		public bool SendCustomSms { get; set; }
	}

	public class PaymentActionSettings : ProductFilterSettings
	{
		public decimal MaxPercent { get; set; } = 100;
		public decimal? MaxSum { get; set; }
		public int? MaxCount { get; set; }
		public string SmsTemplate { get; set; }
		public bool NeedGuestVerification { get; set; }
		public bool AllowMinusBalance { get; set; }
	}

	public class ChangeGuestCategoryActionSettings
	{
		public Guid CategoryId { get; set; }
		public ChangeGuestCategoryOperation.ChangeCategoryMode Mode { get; set; }
	}

	public class SendSmsActionSettings
	{
		public string Text { get; set; }
		public TimeSpan Ttl { get; set; } = TimeSpan.FromDays(1);
	}

	public class ChangeCounterActionSettings
	{
		public Guid CounterId { get; set; }
		public decimal Diff { get; set; }
	}

	public enum PriceModificationType
	{
		FixedPrice,
		DiscountSum,
		DiscountPercent
	}

	public class ComboActionSettings
	{
		public Guid? CategoryId { get; set; }
		public List<ComboGroup> Groups { get; set; } = new List<ComboGroup>();
		public PriceModificationType PriceModificationType { get; set; }
		public decimal PriceModificationQuantity { get; set; }

		[JsonIgnore]
		public ComboActionSettings CurrentSettings => this;
	}
}
