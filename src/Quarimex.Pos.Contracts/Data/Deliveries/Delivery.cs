/*
 * Delivery details that travel with an order request: who delivers, when, the address and source
 * strings. DeliveryConverter maps it field by field to the domain Delivery, and it maps
 * DeliveryType by value name.
 */
using System;

namespace Quarimex.Pos.Contracts.Data.Deliveries
{
	/// <summary>
	/// Value names must match the domain DeliveryType, because conversion goes by name.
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
