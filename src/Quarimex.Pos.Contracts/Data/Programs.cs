/*
 * Loyalty program definitions in the form SaveProgramsRequest carries. A program holds wallets and
 * campaigns, a campaign holds bindings, and a binding holds conditions and actions with their
 * priority. Revision numbers are kept: the response of a save returns one, and
 * GetProgramsMaxRevision reports the highest.
 */
using System;

namespace Quarimex.Pos.Contracts.Data
{
	// A condition or action in the engine's stored form: Kind names its class, Settings is its JSON.
	public class ExternalCondition
	{
		public Guid Id { get; set; }

		public string Kind { get; set; }

		public string Settings { get; set; }
	}

	/// <summary>
	/// Adds a Name to the Id, Kind and Settings of a condition.
	/// </summary>
	public class ExternalAction : ExternalCondition
	{
		public string Name { get; set; }
	}

	public class ExternalCampaignBinding
	{
		public Guid Id { get; set; }

		/// <summary>
		/// A free string naming the binding's section.
		/// </summary>
		public string Section { get; set; }

		public int Priority { get; set; }

		public ExternalCondition[] Conditions { get; set; }

		public ExternalAction[] Actions { get; set; }
	}

	public class ExternalCampaign
	{
		public Guid Id { get; set; }

		public string Name { get; set; }

		public string NameForUser { get; set; }

		public bool IsActive { get; set; }

		/// <summary>
		/// Either end of the period can be null.
		/// </summary>
		public DateTime? PeriodFrom { get; set; }

		public DateTime? PeriodTo { get; set; }

		public ExternalCampaignBinding[] Bindings { get; set; }
	}

	public class ExternalWallet
	{
		public Guid Id { get; set; }

		public string Name { get; set; }
	}

	public class ExternalProgram
	{
		public Guid Id { get; set; }

		public string Name { get; set; }

		public ProgramType ProgramType { get; set; }

		public bool IsActive { get; set; }

		public bool IsSendSms { get; set; }

		/// <summary>
		/// Time-of-day bounds; either can be null.
		/// </summary>
		public TimeSpan? ServiceFrom { get; set; }

		public TimeSpan? ServiceTo { get; set; }

		public ExternalWallet[] Wallets { get; set; }

		public ExternalCampaign[] Campaigns { get; set; }
	}

	public class SaveProgramsRequest
	{
		/// <summary>
		/// The request's revision number; SaveProgramsResponse returns a revision too.
		/// </summary>
		public long Revision { get; set; }

		public ExternalProgram[] Programs { get; set; }
	}

	public class SaveProgramsResponse
	{
		public long Revision { get; set; }
	}

	/// <summary>
	/// Carries no data; the response reports how many rows went.
	/// </summary>
	public class DeleteProgramsRequest
	{
	}

	public class DeleteProgramsResponse
	{
		public int DeletedCount { get; set; }
	}

	public class GetProgramsMaxRevisionRequest
	{
	}

	public class GetProgramsMaxRevisionResponse
	{
		/// <summary>
		/// Nullable, so "no revision" differs from revision 0.
		/// </summary>
		public long? Revision { get; set; }
	}
}
