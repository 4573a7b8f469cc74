/*
 * Request, result and description types for combos, which are priced groups of order items. A
 * ComboSpecification names its groups and how the combo changes the price. GetCombosInfo and
 * GetComboSpecification return these descriptions. GetComboProductPrice and GetComboPrice take the
 * items placed in one group or in every group. GetOptimalCombos answers per program with the
 * specifications and the chosen AvailableCombo set. The price and optimal-combo requests derive
 * from PosCachedRequest, so two of them are equal when their JSON matches.
 */
using System;
using System.Collections.Generic;

namespace Quarimex.Pos.Contracts.Data
{
	public class ComboCategoryInfo
	{
		public Guid Id { get; set; }

		public string Name { get; set; }
	}

	public class ComboGroupInfo
	{
		public Guid Id { get; set; }

		public string Name { get; set; }

		public string[] Products { get; set; }
	}

	public class ComboSpecification
	{
		public Guid SourceActionId { get; set; }

		public string Name { get; set; }

		public Guid? CategoryId { get; set; }

		/// <summary>
		/// PriceModification is read by this type: a fixed combo price, a sum taken off, or a
		/// percent taken off.
		/// </summary>
		public PriceModificationType PriceModificationType { get; set; }

		public decimal PriceModification { get; set; }

		public ComboGroupInfo[] Groups { get; set; }
	}

	public class AvailableCombo
	{
		public Guid SpecificationId { get; set; }

		/// <summary>
		/// Maps Guid keys to nullable Guid values, so a key can be present with no value bound to
		/// it.
		/// </summary>
		public Dictionary<Guid, Guid?> OrderItemIds { get; set; }
	}

	public class OptimalProgramCombosResult
	{
		public Guid ProgramId { get; set; }

		public ComboSpecification[] Combos { get; set; }

		public AvailableCombo[] OptimalCombosCombination { get; set; }
	}

	public class OptimalCombosResult
	{
		/// <summary>
		/// Both values are stored as given; a null array is not replaced.
		/// </summary>
		public OptimalCombosResult(OptimalProgramCombosResult[] programCombos, bool isOptimal)
		{
			ProgramCombos = programCombos;
			IsOptimal = isOptimal;
		}

		public OptimalProgramCombosResult[] ProgramCombos { get; set; }

		/// <summary>
		/// False when the returned combination is not claimed to be the optimal one.
		/// </summary>
		public bool IsOptimal { get; set; }
	}

	public class CalculateComboPriceResult
	{
		public decimal Price { get; set; }

		/// <summary>
		/// When false, Error holds the text and Price need not mean anything.
		/// </summary>
		public bool IsValid { get; set; }

		public string Error { get; set; }
	}

	public class CombosInfoResult
	{
		public ComboSpecification[] ComboSpecifications { get; set; }

		public ComboCategoryInfo[] ComboCategories { get; set; }
	}

	public class ComboGroupItems
	{
		public Guid ComboGroupId { get; set; }

		/// <summary>
		/// The group's items, with their modifiers as separate OrderItem entries.
		/// </summary>
		public OrderItem[] OrderItemWithModifiers { get; set; }
	}

	/// <summary>
	/// Carries no data; GetCombosInfo still takes an instance.
	/// </summary>
	public class GetCombosInfoRequest
	{
	}

	public class GetComboSpecificationRequest
	{
		public Guid ComboSourceActionId { get; set; }
	}

	/// <summary>
	/// PosCachedRequest gives it RequestId and JSON-based Equals and GetHashCode, so RequestId and
	/// Group both count in equality.
	/// </summary>
	public class GetComboProductPriceRequest : PosCachedRequest
	{
		public Guid ComboSourceActionId { get; set; }

		public ComboGroupItems Group { get; set; }
	}

	public class GetComboPriceRequest : PosCachedRequest
	{
		public Guid ComboSourceActionId { get; set; }

		public ComboGroupItems[] Groups { get; set; }
	}

	/// <summary>
	/// CachedOrderRequest adds OrderId to the RequestId and JSON equality of PosCachedRequest.
	/// </summary>
	public class GetOptimalCombosRequest : CachedOrderRequest
	{
		public ChequeGenerationMode ChequeGenerationMode { get; set; }

		public Guid[] PaymentMarketingCampaigns { get; set; }

		public Guid[] ActivatedManualConditions { get; set; }

		/// <summary>
		/// Null leaves the timeout unset; nullable so that zero stays a distinct value.
		/// </summary>
		public long? TimeoutTicks { get; set; }
	}
}
