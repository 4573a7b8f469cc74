/*
 * Discards the loyalty transactions that an order has not yet confirmed. The engine's operations
 * play no part here: only the order id and the flag go to the repository, and the flag settles
 * whether pay-from-balance transactions are cleared as well.
 */
using System.Collections.Generic;
using NHibernate;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using LoyaltyProgramEngine.Operations;

namespace Quarimex.Pos.Host.Loyalty
{
    internal class ClearUnconfirmedDiscountOperationProcessor : IDiscountOperationProcessor
    {
        private readonly ISession session;

        public ClearUnconfirmedDiscountOperationProcessor(ISession session)
        {
            this.session = session;
        }

        public void ProcessOperations(PosOrder order, List<BaseOperation> operations, bool deletePayFromBalanceTransactions)
        {
            Repositories.Transaction.ClearUnconfirmedTransactions(session, order.Id, deletePayFromBalanceTransactions);
        }
    }
}
