/*
 * The loyalty outcome per program: discounts on order items and the combos that apply.
 * OrderItemDiscount ties a discount to an item by its Id.
 */
using System;
using Quarimex.Pos.Contracts.Data;

namespace Quarimex.Pos.Contracts
{
	public class LoyaltyResult
	{
		public ProgramResult[] ProgramResults { get; set; }

		public ComboCategoryInfo[] ComboCategories { get; set; }
	}

	public class ProgramResult
	{
		public Guid MarketingCampaignId { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// One entry per discounted item.
		/// </summary>
		public OrderItemDiscount[] Discounts { get; set; }

		public ComboSpecification[] AvailableComboSpecs { get; set; }
	}

	public class OrderItemDiscount
	{
		/// <summary>
		/// Matches OrderItem.Id in the order the POS sent.
		/// </summary>
		public Guid OrderItemId { get; set; }

		public string Code { get; set; }

		public decimal Amount { get; set; }

		public decimal DiscountSum { get; set; }
	}
}
