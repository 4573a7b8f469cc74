/*
 * Holds startup steps for the POS. InitPosState logs the versions and, only in standalone mode,
 * creates default organization settings from its arguments when none exist. PreInitCaches reads
 * all marketing campaigns and wallets in one transaction and discards the results.
 */
using System;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Logging;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;

namespace midaRex.Pos.Common
{
	public static class StartupHelper
	{
		public static void InitPosState(ISessionManager sessionManager, IDbVersionRepository dbVersionRepository, PosServerState posServerState,
			Version assemblyVersion, string currencyIsoName, decimal minimumDenomination, int decimalPartLength, ILog log)
		{
			sessionManager.RunTransacted(session =>
			{
				log.Info($"POS version {assemblyVersion}, database version {dbVersionRepository.GetVersion(session)}, standalone mode: {posServerState.IsStandaloneMode}");
				// Outside standalone mode nothing is created here, since organization settings
				// arrive through synchronization; an existing record is never overwritten.
				if (!posServerState.IsStandaloneMode || session.TryGetSingleton<OrganizationSettings>() != null)
					return;

				session.Save(new OrganizationSettings
				{
					Id = Guid.NewGuid(),
					Name = "Standalone",
					CurrencyIsoName = currencyIsoName,
					MinimumDenomination = minimumDenomination,
					DecimalPartLength = decimalPartLength
				});
				// The currency, minimum denomination and number of decimal digits all come from
				// the caller's arguments.
				log.Info($"Standalone organization settings created: {currencyIsoName}, minimum denomination {minimumDenomination}, {decimalPartLength} decimal digits");
			});
		}

		public static void PreInitCaches(ISessionManager sessionManager)
		{
			sessionManager.RunTransacted(session =>
			{
				Repositories.MarketingCampaign.GetAll(session);
				Repositories.Wallet.GetAll(session);
			});
		}
	}
}
