/*
 * Supplies guest and user-wallet counter values to the loyalty engine. The abstract base checks
 * the metric/period pair, maps the engine metric to the domain metric, loads the parent entity and
 * reads the value from a repository. Each sealed subclass only picks the repository for its
 * entity, and only decimal counters are supported, so any other TValue throws
 * NotSupportedException.
 */
using System;
using Quarimex.Pos.Converters.Counters;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Counter;
using LoyaltyProgramEngine.Context.Counter;
using LoyaltyProgramEngine.Context.OperatorInterfaces;
using NHibernate;
using CounterMetric = LoyaltyProgramEngine.Context.Counter.CounterMetric;
using CounterPeriod = LoyaltyProgramEngine.Context.Counter.CounterPeriod;

namespace Quarimex.Pos.Host
{
    internal sealed class QuarimexPosGuestCounterOperator : QuarimexPosCounterOperator<Guest>
    {
        public QuarimexPosGuestCounterOperator(ISession session) : base(session)
        {
        }

        protected override Domain.Dal.ICounterRepository<TValue, Guest> GetRepository<TValue>()
        {
            if(typeof(TValue) == typeof(decimal))
            {
                // TValue is open at compile time, so the cast goes through object; it is valid
                // only because the check above proved TValue is decimal.
                return (Domain.Dal.ICounterRepository<TValue, Guest>)(object) Repositories.GuestCounterNum;
            }
            else
                throw new NotSupportedException("Not supported type " + typeof(TValue).FullName + ", for counter repository.");
        }
    }

    internal sealed class QuarimexPosUserWalletCounterOperator : QuarimexPosCounterOperator<UserWallet>
    {
        public QuarimexPosUserWalletCounterOperator(ISession session) : base(session)
        {
        }

        protected override Domain.Dal.ICounterRepository<TValue, UserWallet> GetRepository<TValue>()
        {
            if (typeof(TValue) == typeof(decimal))
            {
                // Same cast through object as the guest operator, limited to decimal counters.
                return (Domain.Dal.ICounterRepository<TValue, UserWallet>)(object)Repositories.UserWalletCounterNum;
            }
            else
                throw new NotSupportedException("Not supported type " + typeof(TValue).FullName + ", for counter repository.");
        }
    }

    internal abstract class QuarimexPosCounterOperator<TParentEntity> : ICounterOperator<CounterMetric, decimal>
    {
        private readonly ISession session;

        /// <summary>
        /// Subclasses return the counter repository for their entity type; GetCounterValue always
        /// asks for decimal.
        /// </summary>
        protected abstract Domain.Dal.ICounterRepository<TValue, TParentEntity> GetRepository<TValue>();

        protected QuarimexPosCounterOperator(ISession session)
        {
            this.session = session;
        }

        public decimal GetCounterValue(Guid parentEntityId, CounterMetric metric, CounterPeriod period)
        {
            // Unsupported metric/period pairs are rejected before any database access.
            if (!AllowedCounterPeriods.IsAllowed(metric, period))
            {
                throw new NotSupportedException($"CounterMetric {metric} does not support period {period}.");
            }

            Domain.BO.Counter.CounterMetric boMetric = ConvertToBO(metric);

            Domain.Dal.ICounterRepository<decimal, TParentEntity> repository = GetRepository<decimal>();

            TParentEntity parentEntity = repository.GetParentEntity(session, parentEntityId);
            // An unknown parent id yields zero rather than an exception.
            if (parentEntity == null)
            {
                return decimal.Zero;
            }

            // The engine period is converted to the domain period before the repository query.
            return repository.GetCounterValue(session, parentEntity, boMetric, CounterConverter.FromEngine(period));
        }

        /// <summary>
        /// Maps each engine metric to the domain metric of the same name; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static Domain.BO.Counter.CounterMetric ConvertToBO(CounterMetric metric)
        {
            switch (metric)
            {
                case CounterMetric.OrdersNum:
                {
                    return Domain.BO.Counter.CounterMetric.OrdersNum;
                }
                case CounterMetric.OrdersPrice:
                {
                    return Domain.BO.Counter.CounterMetric.OrdersPrice;
                }
                case CounterMetric.RefundNum:
                {
                    return Domain.BO.Counter.CounterMetric.RefundNum;
                }
                case CounterMetric.RefundPrice:
                {
                    return Domain.BO.Counter.CounterMetric.RefundPrice;
                }
            }

            throw new ArgumentOutOfRangeException(nameof(metric), metric, null);
        }
    }
}
