/*
 * Builds printable text from loyalty engine output. One method makes an XML fragment with the
 * user-facing name of each campaign that produced operations. The other fills an SMS template with
 * the guest's names.
 */
using System.Linq;
using System.Security;
using LoyaltyProgramEngine;
using LoyaltyProgramEngine.Context;
using LoyaltyProgramEngine.Operations;

namespace Quarimex.Pos.Host.Loyalty
{
	public class LoyaltyEnginePrintService : ILoyaltyEnginePrintService
	{
		public string GetPrintableCommentXml(LoyaltyEngineContext context, LoyaltyResult result)
		{
			var campaigns = result.DiscountMarketingCampaigns.Where(c => c.Operations.Any()).ToList();
			// Returns null, not an empty document, when no campaign produced any operation.
			if (campaigns.Count == 0)
				return null;

			// SecurityElement.Escape keeps names valid inside the XML, so "Tea & Cake" becomes
			// "Tea &amp; Cake".
			return "<doc>" + string.Concat(campaigns.Select(c => $"<f0>{SecurityElement.Escape(c.Campaign.NameForUser ?? c.Campaign.Name)}</f0>")) + "</doc>";
		}

		// Шаблон SMS: {Name}, {LastName} - имя и фамилия гостя.
		public string GetPayFromBalanceSmsText(LoyaltyEngineContext context, CanPayFromBalanceOperation operation) =>
			operation.SmsTemplate?.Replace("{Name}", context.Guest?.Name).Replace("{LastName}", context.Guest?.LastName);
	}
}
