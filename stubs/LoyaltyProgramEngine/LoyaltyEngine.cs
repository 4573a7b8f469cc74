// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): the engine that checks a campaign's
// conditions against the order and turns its actions into operations.
using System;
using System.Collections.Generic;
using System.Linq;
using LoyaltyProgramEngine.Actions;
using LoyaltyProgramEngine.Context;
using LoyaltyProgramEngine.Operations;
using LoyaltyProgramEngine.WalletOperations;

namespace LoyaltyProgramEngine
{
	public static class LoyaltyEngine
	{
		public static CheckBindingsResult CheckActionsConditionsBindings(LoyaltyEngineContext context)
		{
			var result = new CheckBindingsResult();
			foreach (var binding in GetSatisfiedBindings(context))
				result.SatisfiedBindings[binding.Id] = binding;
			return result;
		}

		public static LoyaltyResult GetLoyaltyResult(LoyaltyEngineContext context)
		{
			var calculation = new Calculation(context);
			foreach (var binding in GetSatisfiedBindings(context).ToList())
			{
				foreach (var action in binding.Actions)
					action.Apply(calculation, binding.CampaignInfo);
			}

			var result = calculation.Result;
			result.PrintableCommentXml = context.PrintService?.GetPrintableCommentXml(context, result);
			return result;
		}

		// Удерживаемые до ручной проверки привязки (секция InAir) применяются, только если ручные действия разрешены.
		private static IEnumerable<ActionConditionsBinding> GetSatisfiedBindings(LoyaltyEngineContext context)
		{
			var bindings = context.DiscountsMode.HasFlag(DiscountsMode.ManualActionsAllowed)
				? context.Bindings.Concat(context.HeldManualCheckBindings)
				: context.Bindings;
			foreach (var binding in bindings)
			{
				var satisfied = binding.Conditions.All(c => c.Check(context));
				if (context.IsLoyaltyTraceEnabled)
				{
					context.TraceLog?.InfoFormat("Order {0}: binding {1} of campaign '{2}' ({3}) satisfied: {4}.",
						context.Order.Id, binding.Id, binding.CampaignInfo.Name, binding.CampaignInfo.Id, satisfied);
				}
				if (satisfied)
					yield return binding;
			}
		}
	}

	public class CheckBindingsResult
	{
		public Dictionary<Guid, ActionConditionsBinding> SatisfiedBindings { get; } = new Dictionary<Guid, ActionConditionsBinding>();
	}

	public class LoyaltyResult
	{
		public List<BaseOperation> Operations { get; } = new List<BaseOperation>();
		public List<IPaymentFromBalanceInfo> Payments { get; } = new List<IPaymentFromBalanceInfo>();
		public List<IBalanceOperationInfo> BalanceOperations { get; } = new List<IBalanceOperationInfo>();

		// Кампании, давшие операции, с их операциями (в порядке применения).
		public List<MarketingCampaignResult> DiscountMarketingCampaigns { get; } = new List<MarketingCampaignResult>();
		public string PrintableCommentXml { get; set; }
	}

	public class MarketingCampaignResult
	{
		public MarketingCampaignResult(MarketingCampaignInfo campaign)
		{
			Campaign = campaign;
		}

		public MarketingCampaignInfo Campaign { get; }
		public List<BaseOperation> Operations { get; } = new List<BaseOperation>();
	}

	public interface ILoyaltyEnginePrintService
	{
		string GetPrintableCommentXml(LoyaltyEngineContext context, LoyaltyResult result);
		string GetPayFromBalanceSmsText(LoyaltyEngineContext context, CanPayFromBalanceOperation operation);
	}

	public class ProgramInfo
	{
		public ProgramInfo(Guid id, string name, bool isActive, bool isSendSms, TimeSpan? serviceFrom, TimeSpan? serviceTo)
		{
			Id = id;
			Name = name;
			IsActive = isActive;
			IsSendSms = isSendSms;
			ServiceFrom = serviceFrom;
			ServiceTo = serviceTo;
		}

		public Guid Id { get; }
		public string Name { get; }
		public bool IsActive { get; }
		public bool IsSendSms { get; }
		public TimeSpan? ServiceFrom { get; }
		public TimeSpan? ServiceTo { get; }
	}

	public class MarketingCampaignInfo
	{
		public MarketingCampaignInfo(Guid id, bool isActive, string name, string nameForUser, DateTime? periodFrom, DateTime? periodTo,
			ProgramInfo program, Guid? walletId)
		{
			Id = id;
			IsActive = isActive;
			Name = name;
			NameForUser = nameForUser;
			PeriodFrom = periodFrom;
			PeriodTo = periodTo;
			Program = program;
			WalletId = walletId;
		}

		public Guid Id { get; }
		public bool IsActive { get; }
		public string Name { get; }
		public string NameForUser { get; }
		public DateTime? PeriodFrom { get; }
		public DateTime? PeriodTo { get; }
		public ProgramInfo Program { get; }
		public Guid? WalletId { get; }

		public bool IsActiveForDate(DateTime date)
		{
			return IsActive && (Program == null || Program.IsActive)
				&& (PeriodFrom == null || PeriodFrom.Value.Date <= date.Date)
				&& (PeriodTo == null || date.Date <= PeriodTo.Value.Date);
		}
	}

	public class ActionConditionsBinding
	{
		internal ActionConditionsBinding(Guid id, MarketingCampaignInfo campaignInfo, IList<Condition> conditions, IList<ActionBase> actions)
		{
			Id = id;
			CampaignInfo = campaignInfo;
			Conditions = conditions;
			Actions = actions;
		}

		public Guid Id { get; }
		public MarketingCampaignInfo CampaignInfo { get; }
		internal IList<Condition> Conditions { get; }
		public IList<ActionBase> Actions { get; }
	}

	internal sealed class Condition
	{
		public Condition(Func<LoyaltyEngineContext, bool> check)
		{
			Check = check;
		}

		public Func<LoyaltyEngineContext, bool> Check { get; }
	}

	// Расчёт одного результата: остаток суммы позиций после уже данных скидок и балансы кошельков.
	internal sealed class Calculation
	{
		private readonly Dictionary<OrderItem, decimal> rests = new Dictionary<OrderItem, decimal>();
		private readonly Dictionary<Guid, IPaymentBalanceInfo> balances = new Dictionary<Guid, IPaymentBalanceInfo>();

		public Calculation(LoyaltyEngineContext context)
		{
			Context = context;
		}

		public LoyaltyEngineContext Context { get; }
		public LoyaltyResult Result { get; } = new LoyaltyResult();
		public decimal MinimumDenomination => Context.Organization.MinimumDenomination;

		public bool DiscountsAllowed =>
			(Context.DiscountsMode & (DiscountsMode.IgnoreDiscounts | DiscountsMode.DiscountSettingsDietTicketDishDiscountsOnly)) == 0;

		public decimal Rest(OrderItem item)
		{
			return rests.TryGetValue(item, out var rest) ? rest : Math.Max(item.Sum, 0);
		}

		public IPaymentBalanceInfo GetBalance(Guid walletId)
		{
			if (!balances.TryGetValue(walletId, out var balance))
			{
				var guestId = Context.Guest?.Id;
				var certificateId = Context.Certificate?.Id;
				balance = guestId == null && certificateId == null ? null : Context.WalletOperator.GetBalanceSource(walletId, guestId, certificateId);
				balances[walletId] = balance;
			}
			return balance;
		}

		public void Add(MarketingCampaignInfo campaign, BaseOperation operation)
		{
			Result.Operations.Add(operation);
			var campaignResult = Result.DiscountMarketingCampaigns.FirstOrDefault(c => c.Campaign.Id == campaign.Id);
			if (campaignResult == null)
			{
				campaignResult = new MarketingCampaignResult(campaign);
				Result.DiscountMarketingCampaigns.Add(campaignResult);
			}
			campaignResult.Operations.Add(operation);
		}

		public void AddDiscounts(MarketingCampaignInfo campaign, Guid actionId, IList<OrderItem> items, IList<decimal> sums)
		{
			for (var i = 0; i < items.Count; i++)
			{
				var sum = Math.Min(sums[i], Rest(items[i]));
				if (sum <= 0)
					continue;
				rests[items[i]] = Rest(items[i]) - sum;
				Add(campaign, new DiscountOperation(campaign.Id, actionId, items[i], sum));
			}
		}
	}
}
