/*
 * The domain order stored for the POS, with its items, delivery, guest, coupon, certificate and
 * activated manual conditions. OrderConverter fills it from the contracts. Enums here share value
 * names with the contract and engine enums so they convert by name.
 */
using System;
using System.Collections.Generic;

namespace Quarimex.Pos.Domain.BO
{
	/// <summary>
	/// Not [Flags]. The value 2 is RecalculationNeeded here, while in the contracts' DiscountsMode
	/// it is ManualRepriceItems.
	/// </summary>
	public enum DiscountsMode
	{
		None = 0,
		UseComputed = 1,
		RecalculationNeeded = 2
	}

	// The By* names are how a guest was found; they share the values of the engine's kinds.
	public enum AuthType
	{
		NotSpecified = 0,
		Phone = 1,
		Email = 2,
		Card = 3,
		Vk = 4,
		Facebook = 5,
		Odnoklassniki = 6,
		None = NotSpecified,
		ByPhoneNumber = Phone,
		ByEmail = Email,
		ByMagnetCard = Card,
		ByMagnetCardNumber = Card,
		ByFindFaceId = NotSpecified,
		ByCertificateNumber = NotSpecified
	}

	// Kept in the orders' LiteDB database (Repositories.Order).
	public class PosOrder
	{
		public Guid Id { get; set; }

		public string Number { get; set; }

		public DateTime OpenTime { get; set; }

		public DateTime? CloseTime { get; set; }

		public string PointOfSaleGroupName { get; set; }

		public decimal Sum { get; set; }

		public decimal SumAfterDiscount { get; set; }

		/// <summary>
		/// Not nullable, unlike the contract's item field.
		/// </summary>
		public decimal SumAfterAllDiscounts { get; set; }

		public DiscountsMode DiscountsMode { get; set; }

		public Guid? GuestId { get; set; }

		public string AuthCredential { get; set; }

		public AuthType AuthType { get; set; }

		public Guid? CouponId { get; set; }

		public Guid? CertificateId { get; set; }

		public Deliveries.Delivery Delivery { get; set; }

		/// <summary>
		/// Starts empty, so a new order never has null Items.
		/// </summary>
		public IList<OrderItem> Items { get; set; } = new List<OrderItem>();

		/// <summary>
		/// A set, so a condition activated twice is kept once.
		/// </summary>
		public ISet<Guid> ActivatedManualConditions { get; set; } = new HashSet<Guid>();
	}

	public class OrderItem
	{
		public enum OrderItemType
		{
			Product = 0,
			Compound = 1,
			Dish = 2,
			Modifier = 3
		}

		public Guid Id { get; set; }

		public Guid? ParentId { get; set; }

		public OrderItemType ItemType { get; set; }

		public Guid? ComboId { get; set; }

		public Guid? ComboSourceId { get; set; }

		public Guid? ComboGroupId { get; set; }

		public string ProductCode { get; set; }

		public string ProductName { get; set; }

		public string ProductCategory { get; set; }

		public string Size { get; set; }

		public decimal Amount { get; set; }

		public decimal Sum { get; set; }

		public decimal SumAfterDiscount { get; set; }

		/// <summary>
		/// Never null; ToBo fills it from SumAfterDiscount when the DTO has none.
		/// </summary>
		public decimal SumAfterAllDiscounts { get; set; }

		/// <summary>
		/// No contract field maps to this; ToBo leaves it as it was on a reused item.
		/// </summary>
		public decimal SumPaidByBonuses { get; set; }

		public string Comment { get; set; }

		public DateTime? PrintTime { get; set; }
	}
}

namespace Quarimex.Pos.Domain.BO.Deliveries
{
	/// <summary>
	/// Must keep the contract DeliveryType's names for conversion by name.
	/// </summary>
	public enum DeliveryType
	{
		Courier = 0,
		Client = 1
	}

	public class Delivery
	{
		public Guid Id { get; set; }

		public DeliveryType DeliveryType { get; set; }

		public DateTime DeliveryDate { get; set; }

		public string City { get; set; }

		public string Region { get; set; }

		public string Street { get; set; }

		public string SourceKey { get; set; }

		public string MarketingSource { get; set; }
	}
}
