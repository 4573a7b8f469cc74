/*
 * Gives the loyalty engine a guest's loyalty counter value, read by guest id and counter id.
 */
using System;
using Quarimex.Pos.Domain;
using LoyaltyProgramEngine.Context.Counter;
using LoyaltyProgramEngine.Context.OperatorInterfaces;
using NHibernate;

namespace Quarimex.Pos.Host
{
    internal sealed class QuarimexPosGuestLoyaltyCounterOperator : ICounterOperator<Guid, decimal>
    {
        private readonly ISession session;

        public QuarimexPosGuestLoyaltyCounterOperator(ISession session)
        {
            this.session = session;
        }

        public decimal GetCounterValue(Guid parentEntityId, Guid counterId, CounterPeriod period)
        {
            // The period argument is not used; the repository is asked only by guest and counter
            // id.
            return Repositories.GuestLoyaltyCounterRepository.GetCounterValue(session, parentEntityId, counterId);
        }
    }
}
