/*
 * Order and item data sent by the POS. Order derives from ValueObject, so two orders are equal
 * when their JSON matches. OrderConverter turns these into the domain PosOrder and OrderItem. It
 * matches items by Id and maps item types by name.
 */
using System;
using Quarimex.Pos.Contracts.Helpers;

namespace Quarimex.Pos.Contracts.Data
{
	// Equal orders have equal data; GetHashCode changes with any item or sum (IgnoreDiscounts keeps it).
	public class Order : ValueObject
	{
		public Guid Id { get; set; }

		public string Number { get; set; }

		public DateTime OpenTime { get; set; }

		public DateTime? CloseTime { get; set; }

		public string PointOfSaleGroupName { get; set; }

		public decimal Sum { get; set; }

		public decimal SumAfterDiscount { get; set; }

		public OrderItem[] Items { get; set; }
	}

	public class OrderItem
	{
		/// <summary>
		/// Names must match the domain OrderItemType, which ToBo converts by name.
		/// </summary>
		public enum OrderItemType
		{
			Product = 0,
			Compound = 1,
			Dish = 2,
			Modifier = 3
		}

		/// <summary>
		/// Null when the item is outside a combo; ToBo then sets the domain ComboId, ComboSourceId
		/// and ComboGroupId to null.
		/// </summary>
		public class ComboItemInformation
		{
			public Guid ComboId { get; set; }

			public Guid ComboSourceId { get; set; }

			public Guid GroupId { get; set; }
		}

		/// <summary>
		/// Nullable: ToBo reuses the domain item with the same Id, and if this is null it creates
		/// an item with a new Guid.
		/// </summary>
		public Guid? Id { get; set; }

		/// <summary>
		/// Links a modifier or component to its parent item's Id.
		/// </summary>
		public Guid? ParentId { get; set; }

		public OrderItemType ItemType { get; set; }

		public ComboItemInformation ComboInformation { get; set; }

		public string ProductCode { get; set; }

		public string ProductName { get; set; }

		public string ProductCategory { get; set; }

		public string Size { get; set; }

		public decimal Amount { get; set; }

		public decimal Sum { get; set; }

		public decimal SumAfterDiscount { get; set; }

		/// <summary>
		/// Null when the POS sends none; ToBo then uses SumAfterDiscount, e.g. Sum 200,
		/// SumAfterDiscount 180, null here gives 180.
		/// </summary>
		public decimal? SumAfterAllDiscounts { get; set; }

		public string Comment { get; set; }

		public DateTime? PrintTime { get; set; }
	}
}
