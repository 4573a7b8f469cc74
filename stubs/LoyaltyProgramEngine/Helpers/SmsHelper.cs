// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): whether a campaign may send SMS now.
using System;

namespace LoyaltyProgramEngine.Helpers
{
	public static class SmsHelper
	{
		public static bool CanSendSms(MarketingCampaignInfo campaign)
		{
			var program = campaign.Program;
			if (program == null || !program.IsSendSms)
				return false;

			var now = DateTime.Now.TimeOfDay;
			var from = program.ServiceFrom ?? TimeSpan.Zero;
			var to = program.ServiceTo ?? TimeSpan.FromDays(1);
			return from <= to ? now >= from && now <= to : now >= from || now <= to;
		}
	}
}
