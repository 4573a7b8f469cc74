/*
 * Supplies the main server's current time to the base time synchronizer. Standalone mode returns
 * null, meaning there is no server time. Otherwise the method reads PosSettings in a transaction,
 * calls api/pos/time with the time synchronization timeout, and converts serverTime to UTC.
 */
using System;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate;
using jalneLio.Common.TimeSyncer;
using midaRex.Pos.Common;
using midaRex.Pos.Synchronization.Helpers;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;

namespace midaRex.Pos.Synchronization.Services
{
	public sealed class PosTimeSynchronizer : BaseTimeSynchronizer
	{
		private readonly ISessionManager sessionManager;
		private readonly PosServerState posServerState;

		public PosTimeSynchronizer(ISessionManager sessionManager, PosServerState posServerState)
		{
			this.sessionManager = sessionManager;
			this.posServerState = posServerState;
		}

		protected override DateTime? GetServerTimeUtc()
		{
			if (posServerState.IsStandaloneMode)
				return null;
			var settings = sessionManager.CallTransacted(session => session.TryGetSingleton<PosSettings>());
			// Errors such as missing settings or an unreachable server surface as
			// MainServerException, and a non-positive TimeSynchronizeTimeout falls back to Send's
			// default timeout.
			return MainServerClient.Get(settings, "api/pos/time", PosSettingsManager.TimeSynchronizeTimeout)["serverTime"].ToObject<DateTime>().ToUniversalTime();
		}
	}
}
