/*
 * Answers the loyalty engine's questions about transactions stored locally but not yet sent:
 * close-order sums, counts and first and last order dates per guest, wallet-refill counts, wallet
 * payment totals and whether an order is closed. Each method looks up the entity by id in the
 * session it was given and passes it to the transaction repository.
 */
using System;
using Quarimex.Pos.Converters.Settings;
using Quarimex.Pos.Domain;
using jalneLio.Common;
using jalneLio.Common.Domain.DAL;
using LoyaltyProgramEngine.Actions;
using LoyaltyProgramEngine.Context;
using LoyaltyProgramEngine.Context.Counter;
using LoyaltyProgramEngine.Context.OperatorInterfaces;
using NHibernate;

namespace Quarimex.Pos.Host
{
    internal class QuarimexPosTransactionsOperator : ITransactionsOperator
    {
        private readonly ISession session;

        public QuarimexPosTransactionsOperator(ISession session)
        {
            this.session = session;
        }

        public decimal GetNotSentCloseOrderTransactionsSum(Guid guestId,
            CounterPeriod counterPeriod)
        {
            var guest = Repositories.Guest.GetById(session, guestId);
            DateTimeOffset? till = null;
            // CounterPeriod.Max leaves the cutoff null, so all unsent transactions count. Other
            // periods pass the current rounded time shifted back by the period as the till value.
            if (counterPeriod != CounterPeriod.Max)
            {
                till = SystemTime.NowOffset.Round()
                    .SubtractPeriod(counterPeriod);
            }

            return Repositories.Transaction.GetNotResetNotSentCloseOrderTransactionsSum(session, guest, till);
        }

        public int GetNotSentCloseOrderTransactionsCount(Guid guestId,
            CounterPeriod counterPeriod)
        {
            var guest = Repositories.Guest.GetById(session, guestId);
            DateTimeOffset? till = null;
            if (counterPeriod != CounterPeriod.Max)
            {
                // Same cutoff rule as the sum above, so the count and the sum cover the same
                // transactions.
                till = SystemTime.NowOffset.Round().SubtractPeriod(counterPeriod);
            }

            return Repositories.Transaction.GetNotResetNotSentCloseOrderTransactionsCount(session, guest, till);
        }

        public DateTimeOffset? GetNotSentLastOrderDate(Guid guestId)
        {
            var guest = Repositories.Guest.GetById(session, guestId);
            return Repositories.Transaction.GetNotSentLastCloseOrderDate(session, guest);
        }

        public DateTimeOffset? GetNotSentFirstOrderDate(Guid guestId)
        {
            var guest = Repositories.Guest.GetById(session, guestId);
            return Repositories.Transaction.GetNotSentFirstCloseOrderDate(session, guest);
        }

        public bool IsOrderClosed(Guid orderId)
        {
            return Repositories.Transaction.IsOrderClosed(session, orderId);
        }

        public int GetNotSentRefillWalletFromOrderTransactionsCount(Guid userWalletId)
        {
            // Looks up the wallet by id, then counts its unsent refill-from-order transactions
            // that have not been reset.
            var userWallet = Repositories.UserWallet.GetById(session, userWalletId);
            return Repositories.Transaction.GetNotResetNotSentRefillWalletFromOrderTransactionsCount(session, userWallet);
        }

        public decimal GetPayFromWalletTransactionsSumOrCount(Guid orderId, ProgramType? programType,
            Guid? walletId)
        {
            // The engine program type is converted to the domain type; programType and walletId
            // may be null and are passed through as they are.
            return Repositories.Transaction.GetPayFromWalletTransactionsSumOrCount(session, orderId,
                ProgramTypeConverter.EngineToBo(programType), walletId);
        }
    }
}
