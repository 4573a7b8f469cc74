// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): a combo (set of product groups sold at a
// modified price).
using System;
using System.Collections.Generic;
using System.Linq;
using LoyaltyProgramEngine.Common;
using LoyaltyProgramEngine.Context;
using LoyaltyProgramEngine.Discounts;
using LoyaltyProgramEngine.Operations;

namespace LoyaltyProgramEngine.Actions
{
	public class ComboGroup
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public List<ComboProduct> Products { get; set; } = new List<ComboProduct>();
	}

	public class ComboProduct
	{
		public string ProductCode { get; set; }

		// Доплата за этот продукт в комбо.
		public decimal? PriceModificationAmount { get; set; }
	}

	public class ComboAction : ActionBase
	{
		internal ComboAction(Guid id, string name, ComboActionSettings settings) : base(id, name)
		{
			Settings = settings;
		}

		public ComboActionSettings Settings { get; }
		public ComboActionSettings ComboSettings => Settings.CurrentSettings;
		public Guid? CategoryId => Settings.CategoryId;

		// Продукт группы, подходящий главной позиции (без родителя среди переданных), с наименьшей доплатой.
		public static ComboProduct GetMostProfitableProductCandidate(ComboGroup group, OrderItem[] itemWithModifiers)
		{
			var main = itemWithModifiers.FirstOrDefault(i => i.ParentId == null || itemWithModifiers.All(p => p.Id != i.ParentId));
			return main == null
				? null
				: group.Products.Where(p => p.ProductCode == main.ProductCode).OrderBy(p => p.PriceModificationAmount ?? 0).FirstOrDefault();
		}

		public CalculateComboPriceResult CalculateComboPrice(IDictionary<Guid, OrderItem[]> groups, decimal minimumDenomination, bool validate)
		{
			var itemsSum = groups.Values.SelectMany(items => items).Sum(i => i.Sum);
			var parts = new List<(decimal, ComboProduct)>();
			foreach (var group in ComboSettings.Groups)
			{
				var product = groups.TryGetValue(group.Id, out var items) ? GetMostProfitableProductCandidate(group, items) : null;
				if (product != null)
					parts.Add((items.Sum(i => i.Sum), product));
				else if (validate)
					return new CalculateComboPriceResult(itemsSum, $"Group '{group.Name}' ({group.Id}) of combo '{Name}' has no suitable product.");
			}

			var unknownGroup = groups.Keys.FirstOrDefault(id => ComboSettings.Groups.All(g => g.Id != id));
			if (validate && unknownGroup != Guid.Empty)
				return new CalculateComboPriceResult(itemsSum, $"Combo '{Name}' has no group {unknownGroup}.");

			return new CalculateComboPriceResult(GetPrice(parts, minimumDenomination), null);
		}

		internal decimal GetPrice(IList<(decimal Sum, ComboProduct Product)> parts, decimal minimumDenomination)
		{
			var sum = parts.Sum(p => p.Sum);
			var quantity = ComboSettings.PriceModificationQuantity;
			decimal price;
			switch (ComboSettings.PriceModificationType)
			{
				case PriceModificationType.FixedPrice:
					price = quantity;
					break;
				case PriceModificationType.DiscountSum:
					price = sum - quantity;
					break;
				case PriceModificationType.DiscountPercent:
					price = sum * (100 - quantity) / 100;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(ComboSettings.PriceModificationType), ComboSettings.PriceModificationType, null);
			}
			price += parts.Sum(p => p.Product.PriceModificationAmount ?? 0);
			return DiscountCalculator.Round(Math.Max(price, 0), minimumDenomination);
		}

		// Комбо доступно гостю; собранные на кассе комбо этого действия получают скидку до цены комбо.
		internal override void Apply(Calculation calculation, MarketingCampaignInfo campaign)
		{
			calculation.Add(campaign, new ComboAvailableOperation(campaign.Id, Id, Name, CategoryId));
			if (!calculation.DiscountsAllowed)
				return;

			var combos = calculation.Context.Order.Items.Where(i => i.ComboInformation?.ComboSourceId == Id).GroupBy(i => i.ComboInformation.ComboId);
			foreach (var combo in combos)
			{
				var items = combo.ToList();
				var price = CalculateComboPrice(items.GroupBy(i => i.ComboInformation.GroupId).ToDictionary(g => g.Key, g => g.ToArray()),
					calculation.MinimumDenomination, true);
				if (!price.IsValid)
				{
					calculation.Context.Log?.Warn($"Combo {combo.Key} of order {calculation.Context.Order.Id} gets no discount: {price.Error}");
					continue;
				}

				var rests = items.Select(calculation.Rest).ToList();
				var discount = Math.Min(items.Sum(i => i.Sum) - price.Price, rests.Sum());
				if (discount > 0)
					calculation.AddDiscounts(campaign, Id, items, DiscountCalculator.Distribute(discount, rests, calculation.MinimumDenomination));
			}
		}
	}
}
