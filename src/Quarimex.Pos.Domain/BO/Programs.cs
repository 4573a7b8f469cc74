/*
 * Entities for loyalty programs. A Program owns wallets and marketing campaigns, and a UserWallet
 * holds one guest's balance in one wallet. Each campaign is split into bindings per Section, and
 * their conditions and actions reach the loyalty engine through the
 * IActionConditionsBindingSettings, IConditionSettings and IActionSettings interfaces. Campaigns
 * are tied to wallets by MarketingCampaignToWalletBinding rows that hold only the two ids.
 */
using System;
using System.Collections.Generic;
using jalneLio.Common.Domain.BO.DB;
using LoyaltyProgramEngine.Common;

namespace Quarimex.Pos.Domain.BO
{
	public enum ProgramType
	{
		Deposit = 0,
		BonusProgram = 1,
		Certificate = 2,
		Gifts = 3,
		Combined = 4
	}

	public class Program : Entity
	{
		public string Name { get; set; }

		public ProgramType ProgramType { get; set; }

		public bool IsActive { get; set; }

		public bool IsSendSms { get; set; }

		// the hours when SMS may be sent
		public TimeSpan? ServiceFrom { get; set; }

		public TimeSpan? ServiceTo { get; set; }

		// set for the programs that the POS saved (saveExternalPrograms), null for the main server's
		public long? ExternalRevision { get; set; }

		/// <summary>
		/// Set together with ExternalRevision when the POS saves the program, and
		/// ProgramRepository.DeleteExternalProgramsBeforeDate compares it with a cut-off date.
		/// </summary>
		public DateTime? ExternalSavedOn { get; set; }
	}

	public class Wallet : Entity
	{
		public string Name { get; set; }

		public Program Program { get; set; }

		public bool IsActive { get; set; }

		/// <summary>
		/// Shows the name followed by the id in brackets.
		/// </summary>
		public override string ToString() => $"{Name} ({Id})";
	}

	public class UserWallet : Entity
	{
		public Guest Guest { get; set; }

		public Wallet Wallet { get; set; }

		// the balance that the main server knows; see Repositories.UserWallet.GetAccurateBalance
		public decimal Balance { get; set; }

		public bool IsDeleted { get; set; }
	}

	public enum Section
	{
		OnCloseCheck = 0,
		InAir = 1
	}

	public class MarketingCampaign : Entity
	{
		public string Name { get; set; }

		public string NameForUser { get; set; }

		public bool IsActive { get; set; }

		public DateTime? PeriodFrom { get; set; }

		public DateTime? PeriodTo { get; set; }

		public Program Program { get; set; }

		/// <summary>
		/// Starts as an empty list, so bindings can be added to a new campaign without a null
		/// check, which is how ProgramsService.Save fills it.
		/// </summary>
		public ICollection<MarketingCampaignBinding> Bindings { get; set; } = new List<MarketingCampaignBinding>();
	}

	public class MarketingCampaignBinding : Entity, IActionConditionsBindingSettings
	{
		public MarketingCampaign Campaign { get; set; }

		public Section Section { get; set; }

		public int Priority { get; set; }

		public ICollection<MarketingCampaignCondition> Conditions { get; set; } = new List<MarketingCampaignCondition>();

		public ICollection<MarketingCampaignAction> Actions { get; set; } = new List<MarketingCampaignAction>();

		/// <summary>
		/// These explicit implementations hand the same two collections to the loyalty engine,
		/// typed as its setting interfaces.
		/// </summary>
		IEnumerable<IConditionSettings> IActionConditionsBindingSettings.Conditions => Conditions;

		IEnumerable<IActionSettings> IActionConditionsBindingSettings.Actions => Actions;
	}

	public class MarketingCampaignCondition : Entity, IConditionSettings
	{
		public MarketingCampaignBinding Binding { get; set; }

		public string Kind { get; set; }

		public string Settings { get; set; }
	}

	public class MarketingCampaignAction : Entity, IActionSettings
	{
		public MarketingCampaignBinding Binding { get; set; }

		public string Name { get; set; }

		public string Kind { get; set; }

		public string Settings { get; set; }
	}

	public class MarketingCampaignToWalletBinding : Entity
	{
		/// <summary>
		/// Holds plain ids rather than references, and ProgramRepository finds and deletes these
		/// rows by WalletId.
		/// </summary>
		public Guid MarketingCampaignId { get; set; }

		public Guid WalletId { get; set; }
	}

	public class ComboCategory : Entity
	{
		public string Name { get; set; }

		public bool IsDeleted { get; set; }
	}
}
