/*
 * Maps loyalty engine results onto the service's contract DTOs. Each discount campaign becomes a
 * program result. Its discount operations become per-item discounts and its combo-available
 * operations become combo specifications, while combo categories pass through as id/name pairs.
 * Enum values go through ConvertByName, except the fault reason, which is a plain numeric cast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jalneLio.Service.Contracts.Front.Exceptions;
using LoyaltyProgramEngine.Actions;
using LoyaltyProgramEngine.Operations;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Contracts.Exceptions;
using Quarimex.Pos.Domain.BO;
using Engine = LoyaltyProgramEngine;

namespace Quarimex.Pos.Converters
{
	public static class LoyaltyResultConverter
	{
		public static Contracts.LoyaltyResult ToDto(this Engine.LoyaltyResult result, ICollection<ComboCategory> comboCategories)
		{
			// A campaign with neither kind of operation still yields a program result, with empty
			// Discounts and AvailableComboSpecs arrays. OfType drops every other operation type,
			// and the user-facing name falls back to the internal Name when NameForUser is null.
			return new Contracts.LoyaltyResult
			{
				ProgramResults = result.DiscountMarketingCampaigns.Select(c => new Contracts.ProgramResult
				{
					MarketingCampaignId = c.Campaign.Id,
					Name = c.Campaign.NameForUser ?? c.Campaign.Name,
					Discounts = c.Operations.OfType<DiscountOperation>().Select(d => new Contracts.OrderItemDiscount
					{
						OrderItemId = d.OrderItem.Id,
						Code = d.OrderItem.ProductCode,
						Amount = d.OrderItem.Amount,
						DiscountSum = d.DiscountSum
					}).ToArray(),
					AvailableComboSpecs = c.Operations.OfType<ComboAvailableOperation>().Select(o => new ComboSpecification
					{
						SourceActionId = o.ActionId,
						Name = o.Name,
						CategoryId = o.Category
					}).ToArray()
				}).ToArray(),
				ComboCategories = comboCategories.Select(c => new ComboCategoryInfo { Id = c.Id, Name = c.Name }).ToArray()
			};
		}

		/// <summary>
		/// A null result gives null instead of throwing. Null categories are replaced with an empty
		/// array so that ToDto's Select does not throw on them.
		/// </summary>
		public static Contracts.LoyaltyResult ToDtoNullSafe(this Engine.LoyaltyResult result, ICollection<ComboCategory> comboCategories) =>
			result?.ToDto(comboCategories ?? Array.Empty<ComboCategory>());

		public static ComboGroupInfo ToDto(ComboGroup group) =>
			new ComboGroupInfo { Id = group.Id, Name = group.Name, Products = group.Products.Select(p => p.ProductCode).ToArray() };

		/// <summary>
		/// IsValid is derived, not copied: a result with Error "x" maps to IsValid false and Error
		/// "x", and a null Error maps to IsValid true.
		/// </summary>
		public static Contracts.Data.CalculateComboPriceResult ToDto(this Engine.Operations.CalculateComboPriceResult result) =>
			new Contracts.Data.CalculateComboPriceResult { Price = result.Price, IsValid = result.Error == null, Error = result.Error };

		public static Contracts.Data.PriceModificationType ToDto(this Engine.Common.PriceModificationType type) =>
			type.ConvertByName<Contracts.Data.PriceModificationType>();

		public static Contracts.Data.ProgramType ToDto(this Engine.Context.ProgramType type) => type.ConvertByName<Contracts.Data.ProgramType>();

		/// <summary>
		/// This cast keeps the number, not the name, so the two enums must keep matching values; an
		/// unmatched number becomes an undefined QuarimexFaultReason value without any error.
		/// </summary>
		public static QuarimexFaultReason ToDto(this JalneLioFaultReason reason) => (QuarimexFaultReason)reason;
	}
}
