/*
 * Records a loyalty result as unconfirmed discount transactions for an order, one per discount
 * operation, added to the session in campaign-id order. The commit processor first confirms stored
 * transactions, but this processor always adds new ones. It also hands the order object, rather
 * than its id, to each transaction.
 */
using System.Collections.Generic;
using System.Linq;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Transaction;
using jalneLio.Common;
using jalneLio.Common.Domain.DAL;
using LoyaltyProgramEngine.Context;
using LoyaltyProgramEngine.Operations;
using Quarimex.Pos.Domain.Dal;
using NHibernate;

namespace Quarimex.Pos.Host.Loyalty
{
    internal class UnconfirmedDiscountOperationProcessor : IDiscountOperationProcessor
    {
        private readonly ISession session;
        private readonly LoyaltyProgramEngine.Context.Guest guest;

        public UnconfirmedDiscountOperationProcessor(ISession session, LoyaltyProgramEngine.Context.Guest guest)
        {
            this.session = session;
            this.guest = guest;
        }

        public void ProcessOperations(PosOrder order, List<BaseOperation> operations, bool deletePayFromBalanceTransactions)
        {
            // The engine guest is resolved to a stored guest by id. With no engine guest, every
            // transaction gets a null guest.
            Domain.BO.Guest guestBo = guest == null ? null : Repositories.Guest.GetById(session, guest.Id);

            foreach (var operation in operations.OfType<IDiscountOperation>().OrderBy(op => op.MarketingCampaignId))
            {
                Process(operation, order, guestBo);
            }
        }

        private void Process(IDiscountOperation operation, PosOrder order, Domain.BO.Guest guestBo)
        {
            // Each transaction reads the current time as it is built, so transactions from one
            // call may carry slightly different times.
            DiscountSumTransactionUnconfirmed transaction = new DiscountSumTransactionUnconfirmed(SystemTime.NowOffset, guestBo, order, operation.DiscountSum, operation.MarketingCampaignId, operation.ActionId);

            Repositories.Transaction.Add(session, transaction);
        }
    }
}
