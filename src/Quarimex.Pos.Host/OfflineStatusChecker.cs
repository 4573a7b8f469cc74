/*
 * Builds the OfflineStatus from the settings exchange record, the offline threshold and period
 * from PosSettingsManager, and the maintenance flag held in PosServerState.
 */
using System;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.ExchangeState;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate;
using LoyaltyProgramEngine.Actions.Payment;
using NHibernate;

namespace Quarimex.Pos.Host
{
    public class OfflineStatusChecker : IOfflineStatusChecker
    {
        private readonly PosServerState posServerState;

        public OfflineStatusChecker(PosServerState posServerState) => this.posServerState = posServerState;

        public OfflineStatus GetOfflineStatus(ISession session)
        {
            // Creates the settings exchange state if none exists, so this call is never left
            // without a record to read.
            var exchange = Repositories.ExchangeState.GetOrCreateExchangeState<SettingsExchangeState>(session);

            DateTime? lastExchange = exchange.LastExchangeDate;

            // It counts as the first run while no PosSettings singleton is stored yet.
            bool isFirstTime = session.TryGetSingleton<PosSettings>() == null;

            return OfflineStatus.Create(lastExchange, PosSettingsManager.OfflineThreshold,
                PosSettingsManager.OfflinePeriod, exchange.LastFailDate, exchange.IsProblemProcessingRequest,
                isFirstTime, posServerState.MaintenanceOnMain);
        }
    }
}
