/*
 * Turns contract orders, items and deliveries into domain objects, and maps program types and
 * counter periods to and from the engine. Most enums go across by value name through
 * ConvertByName. ProgramType.Deposit is the one exception; it becomes the engine's Combined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Guests;
using Quarimex.Pos.Host.Extensions;

namespace Quarimex.Pos.Converters
{
	public static class OrderConverter
	{
		/// <summary>
		/// Makes a PosOrder with the DTO's Id and the given delivery, then fills it through
		/// UpdateFromDto with DiscountsMode.None.
		/// </summary>
		public static PosOrder ToBo(this Contracts.Data.Order dto, Domain.BO.Deliveries.Delivery delivery, AuthGuestResult authGuestResult)
		{
			var order = new PosOrder { Id = dto.Id, Delivery = delivery };
			order.UpdateFromDto(dto, authGuestResult, Contracts.Data.DiscountsMode.None);
			return order;
		}

		/// <summary>
		/// A lazy sequence that yields one domain item per DTO. Nothing is built or matched until
		/// it is enumerated.
		/// </summary>
		public static IEnumerable<OrderItem> ToBo(this Contracts.Data.OrderItem[] items, Guid orderId, OrderItem[] existingItems)
		{
			// A null items array yields nothing.
			foreach (var dto in items ?? Array.Empty<Contracts.Data.OrderItem>())
			{
				// A DTO with a null Id never matches an existing item, so it gets a new item with
				// a new Guid. A matched item is updated in place, so fields with no DTO
				// counterpart, such as SumPaidByBonuses, keep their values.
				var item = existingItems.FirstOrDefault(i => dto.Id != null && i.Id == dto.Id) ?? new OrderItem { Id = dto.Id ?? Guid.NewGuid() };
				item.ParentId = dto.ParentId;
				item.ItemType = dto.ItemType.ConvertByName<OrderItem.OrderItemType>();
				item.ComboId = dto.ComboInformation?.ComboId;
				item.ComboSourceId = dto.ComboInformation?.ComboSourceId;
				item.ComboGroupId = dto.ComboInformation?.GroupId;
				item.ProductCode = dto.ProductCode;
				item.ProductName = dto.ProductName;
				item.ProductCategory = dto.ProductCategory;
				item.Size = dto.Size;
				item.Amount = dto.Amount;
				item.Sum = dto.Sum;
				item.SumAfterDiscount = dto.SumAfterDiscount;
				// The domain field cannot be null, so a missing value falls back to
				// SumAfterDiscount.
				item.SumAfterAllDiscounts = dto.SumAfterAllDiscounts ?? dto.SumAfterDiscount;
				item.Comment = dto.Comment;
				item.PrintTime = dto.PrintTime;
				yield return item;
			}
		}
	}
}

namespace Quarimex.Pos.Converters.Deliveries
{
	/// <summary>
	/// Copies every field and converts DeliveryType by name.
	/// </summary>
	public static class DeliveryConverter
	{
		public static Domain.BO.Deliveries.Delivery ToBo(this Contracts.Data.Deliveries.Delivery dto) =>
			new Domain.BO.Deliveries.Delivery
			{
				Id = dto.Id,
				DeliveryType = dto.DeliveryType.ConvertByName<Domain.BO.Deliveries.DeliveryType>(),
				DeliveryDate = dto.DeliveryDate,
				City = dto.City,
				Region = dto.Region,
				Street = dto.Street,
				SourceKey = dto.SourceKey,
				MarketingSource = dto.MarketingSource
			};
	}
}

namespace Quarimex.Pos.Converters.Settings
{
	/// <summary>
	/// Converts program types for the engine and back.
	/// </summary>
	public static class ProgramTypeConverter
	{
		// У движка нет депозитных программ: депозит для него - комбинированная программа.
		public static LoyaltyProgramEngine.Context.ProgramType ToEngine(ProgramType programType) =>
			programType == ProgramType.Deposit
				? LoyaltyProgramEngine.Context.ProgramType.Combined
				: programType.ConvertByName<LoyaltyProgramEngine.Context.ProgramType>();

		/// <summary>
		/// Null stays null; any other value converts by name.
		/// </summary>
		public static ProgramType? EngineToBo(LoyaltyProgramEngine.Context.ProgramType? programType) =>
			programType?.ConvertByName<ProgramType>();
	}
}

namespace Quarimex.Pos.Converters.Counters
{
	public static class CounterConverter
	{
		/// <summary>
		/// Converts by name, so both enums need the same names.
		/// </summary>
		public static Domain.BO.Counter.CounterPeriod FromEngine(LoyaltyProgramEngine.Context.Counter.CounterPeriod period) =>
			period.ConvertByName<Domain.BO.Counter.CounterPeriod>();
	}
}
