/*
 * Connects the POS host to the loyalty engine. It computes loyalty results, pays orders from
 * wallet balances, and commits the engine's operations. It also lists balance operations for
 * display and undoes pay-from-balance, refill and guest-category transactions when a payment is
 * cancelled or an order is aborted. PayFromBalances builds its own engine context from the
 * requested wallets, runs GetLoyaltyResult, passes the payments to PaymentHelper and then queues
 * SMS transactions. CommitLoyaltyResult reruns the engine on the caller's context and feeds the
 * operations to processors in a fixed order. All reads and writes go through the NHibernate
 * session that each caller supplies.
 */
namespace Quarimex.Pos.Host.Loyalty
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    using Quarimex.Pos.Contracts.Data;
    using Quarimex.Pos.Converters;
    using Quarimex.Pos.Domain.BO;
    using Quarimex.Pos.Domain.BO.Transaction;
    using Quarimex.Pos.Host.Converter;
    using Quarimex.Pos.Host.Payment;

    using jalneLio.Common;
    using jalneLio.Common.Logging;

    using LoyaltyProgramEngine;
    using LoyaltyProgramEngine.Context;
    using LoyaltyProgramEngine.Discounts;
    using LoyaltyProgramEngine.Helpers;
    using LoyaltyProgramEngine.Operations;
    using LoyaltyProgramEngine.WalletOperations;

    using NHibernate;

    using ChequeGenerationMode = Quarimex.Pos.Contracts.Data.ChequeGenerationMode;
    using DiscountsMode = LoyaltyProgramEngine.Context.DiscountsMode;
    using Guest = Domain.BO.Guest;
    using PosOrder = Domain.BO.PosOrder;

    public class QuarimexPosLoyaltyService
    {
        private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(QuarimexPosLoyaltyService));

        /// <summary>
        /// Used to build the engine context for balance payments and to render the text of
        /// pay-from-balance SMS messages.
        /// </summary>
        private readonly ILoyaltyEnginePrintService loyaltyEnginePrintService;

        /// <summary>
        /// Passed unchanged to every LoyaltyEngineContextBuilder this class creates.
        /// </summary>
        private readonly bool isLoyaltyTraceEnabled;

        public QuarimexPosLoyaltyService(ILoyaltyEnginePrintService loyaltyEnginePrintService, bool isLoyaltyTraceEnabled)
        {
            this.loyaltyEnginePrintService = loyaltyEnginePrintService;
            this.isLoyaltyTraceEnabled = isLoyaltyTraceEnabled;
        }

        /// <summary>
        /// Every engine evaluation in this class goes through here, so the empty-binding shortcut
        /// below applies to payments and commits alike.
        /// </summary>
        public LoyaltyResult GetLoyaltyResult(LoyaltyEngineContext engineContext)
        {
            if (engineContext == null)
            {
                throw new ArgumentNullException("engineContext");
            }

            // With no campaign bindings, the engine is not called and a fresh LoyaltyResult is
            // returned.
            if (!engineContext.Bindings.Any())
            {
                return new LoyaltyResult();
            }

            return LoyaltyEngine.GetLoyaltyResult(engineContext);
        }

        /// <summary>
        /// Validates the request, evaluates only the campaigns bound to the requested wallets,
        /// records the resulting payments and then queues any custom SMS. Each step is timed and
        /// logged at debug level with the order id.
        /// </summary>
        public void PayFromBalances(
            ISession session,
            PayRequest request,
            PosOrder order,
            OfflineStatusChecker offlineStatusChecker,
            midaRex.Pos.Synchronization.Services.PosMonitoringService posMonitoringService)
        {
            if (order == null)
            {
                throw new ArgumentNullException("order");
            }

            // An order must name a guest, a certificate or both, because the balances being paid
            // from belong to one of them.
            if (!order.GuestId.HasValue && !order.CertificateId.HasValue)
            {
                throw new ArgumentException("Both guest and certificate can't be null at the same time.");
            }

            if (request.Payments == null)
            {
                throw new ArgumentNullException("Payments");
            }

            // If the requested sums total zero (for example two payments of 0), the method returns
            // before any query or engine run.
            var sum = request.Payments.Sum(wp => wp.Sum);
            if (sum == decimal.Zero)
            {
                Log.InfoFormat("RequestedPaySum equals zero.");
                return;
            }

            // The campaign ids limit the engine context to campaigns tied to the wallets in the
            // request, so no other programs are evaluated for this payment.
            var campaignIds = Domain.Repositories.MarketingCampaignToWalletBinding.GetMarketingCampaignsByWalletIds(session, request.Payments.Select(p => p.WalletId).ToArray());

            // The context prints cheques only on request and uses the diet-ticket dish discount
            // mode, with the order's manually activated conditions and the order itself attached.
            var engineContext = new LoyaltyEngineContextBuilder(
                session, offlineStatusChecker,
                ChequeGenerationMode.PrintChequeByRequest, campaignIds, DiscountsMode.DiscountSettingsDietTicketDishDiscountsOnly,
                order.ActivatedManualConditions, loyaltyEnginePrintService, posMonitoringService, this.isLoyaltyTraceEnabled)
                                    {
                                        Order = order
                                    }.Get();

            var stopwatch = Stopwatch.StartNew();
            var loyaltyResult = GetLoyaltyResult(engineContext);
            stopwatch.Stop();
            Log.Debug($"Pay for order {request.OrderId} -> GetLoyaltyResult took {stopwatch.ElapsedMilliseconds} ms.");

            // Payments are materialized once here so that PaymentHelper works on a fixed list.
            var payments = loyaltyResult.Payments.ToList();
            stopwatch.Restart();
            PaymentHelper.PayFromBalances(session, request, order, payments);
            stopwatch.Stop();
            Log.Debug($"Pay for order {request.OrderId} -> PaymentHelper.PayFromBalances took {stopwatch.ElapsedMilliseconds} ms.");

            stopwatch.Restart();
            // SMS queuing comes after the payment has been recorded, and only operations of type
            // CanPayFromBalanceOperation are considered.
            this.ProcessPayFromBalanceSmses(session, engineContext, loyaltyResult.Operations.OfType<CanPayFromBalanceOperation>());
            stopwatch.Stop();
            Log.Debug($"Pay for order {request.OrderId} -> ProcessPayFromBalanceSmses took {stopwatch.ElapsedMilliseconds} ms.");
        }

        /// <summary>
        /// Queues one unconfirmed SMS transaction per qualifying operation. An operation qualifies
        /// when it asks for a custom SMS, has a non-empty template and names a user wallet. A
        /// campaign that SmsHelper rejects, or empty rendered text, skips that operation.
        /// </summary>
        private void ProcessPayFromBalanceSmses(
            ISession session,
            LoyaltyEngineContext engineContext,
            IEnumerable<CanPayFromBalanceOperation> operations)
        {
            if (engineContext == null)
            {
                throw new ArgumentNullException("engineContext");
            }

            // A single timestamp is taken for the whole batch, so every queued SMS shares the same
            // creation and expiry times.
            var now = SystemTime.NowOffset;
            foreach (var operation in operations.Where(x => x.SendCustomSms && !string.IsNullOrEmpty(x.SmsTemplate) && x.UserWalletId.HasValue))
            {
                // First throws if no binding in the context matches the operation's campaign id.
                var info = engineContext.Bindings.First(x => x.CampaignInfo.Id == operation.MarketingCampaignId).CampaignInfo;
                if (!SmsHelper.CanSendSms(info))
                {
                    continue;
                }

                var text = loyaltyEnginePrintService.GetPayFromBalanceSmsText(engineContext, operation);
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                // The recipient is the owner of the wallet named by the operation, not necessarily
                // the order's guest.
                var guest = Domain.Repositories.UserWallet.GetById(session, operation.UserWalletId.Value).Guest;
                // The SMS expires one day after creation; for example, one created at 10:00 dies
                // at 10:00 the next day.
                var transaction = new SendSmsTransactionUnconfirmed
                {
                    CreatedOn = now,
                    OrderId = engineContext.Order.Id,
                    SmsText = text,
                    MarketingCampaignId = operation.MarketingCampaignId,
                    SmsDieTime = now.AddDays(1),
                    Guest = guest
                };

                Domain.Repositories.Transaction.Add(session, transaction);
            }
        }

        /// <summary>
        /// The engine is rerun here instead of reusing an earlier result, so the committed
        /// operations reflect the context as it stands now. The discount processor is bound to the
        /// context's guest.
        /// </summary>
        public LoyaltyResult CommitLoyaltyResult(CallContext ctx, PosOrder order, LoyaltyEngineContext engineContext)
        {
            var loyaltyResult = GetLoyaltyResult(engineContext);
            var processor = new OperationProcessor(ctx.Session);
            IDiscountOperationProcessor discountProcessor = new CommitDiscountOperationProcessor(ctx.Session, engineContext.Guest);
            ProcessOperations(loyaltyResult, processor, discountProcessor, order);
            return loyaltyResult;
        }

        /// <summary>
        /// Order of processing: wallet top-ups, then category changes, then SMS, then counters, and
        /// discounts last. The discount processor also deletes pay-from-balance transactions.
        /// </summary>
        private static void ProcessOperations(LoyaltyResult loyaltyResult, OperationProcessor processor, IDiscountOperationProcessor discountProcessor, PosOrder order)
        {
            var operations = loyaltyResult.Operations;

            foreach (var wo in operations.OfType<AddMoneyInWalletOperation>())
            {
                // Top-ups are skipped for orders without a guest, such as certificate-only orders,
                // even when the engine produced them.
                if (order.GuestId.HasValue)
                {
                    Log.DebugFormat("Processing operation {0} for user: {1}.", typeof(AddMoneyInWalletOperation), wo.GuestId);
                    processor.Process(wo, order.Id);
                }
            }

            // Distinct relies on the operation type's equality, so equal category changes are
            // applied once.
            foreach (var co in operations.OfType<ChangeGuestCategoryOperation>().Distinct())
            {
                processor.Process(co, order.Id);
            }

            foreach (var so in operations.OfType<SendSmsOperation>())
            {
                processor.Process(so, order.Id);
            }

            foreach (var counter in operations.OfType<ChangeCounterValueOperation>())
            {
                processor.Process(counter, order.Id);
            }

            discountProcessor.ProcessOperations(order, operations, deletePayFromBalanceTransactions: true);
        }

        /// <summary>
        /// Turns each balance operation into a display entry numbered consecutively from
        /// initialCampaignOrder; for example, starting at 3, three operations get 3, 4 and 5.
        /// Payment operations get a limit from 0 to the engine's sum, and refill operations get a
        /// Refill. Any other kind gets neither.
        /// </summary>
        public IEnumerable<ApplicableMarketingCampaignInfo> GetWalletOperations(LoyaltyResult loyaltyResult, int initialCampaignOrder)
        {
            var resultOrder = new List<ApplicableMarketingCampaignInfo>();

            foreach (var balanceOperation in loyaltyResult.BalanceOperations)
            {
                PaymentLimit limit = null;
                Quarimex.Pos.Contracts.Data.Refill refill = null;
                if (balanceOperation is IPaymentFromBalanceInfo)
                {
                    var limitInfo = ((IPaymentFromBalanceInfo)balanceOperation).PaymentLimit;

                    limit = new PaymentLimit { MinSum = 0, MaxSum = limitInfo.Sum };
                }
                else if (balanceOperation is RefillWalletInfo)
                {
                    var refillInfo = (RefillWalletInfo)balanceOperation;
                    refill = new Quarimex.Pos.Contracts.Data.Refill(refillInfo.Sum);
                }

                // Only payment operations can require guest verification; every other kind reports
                // false.
                var paymentBalanceOperation = balanceOperation as IPaymentFromBalanceInfo;
                var marketingCampaignOrder = new ApplicableMarketingCampaignInfo
                {
                    MarketingCampaignId = balanceOperation.MarketingCampaignId,
                    Order = initialCampaignOrder,
                    WalletId = balanceOperation.BalanceInfo.Wallet.Id,
                    ProgramName = balanceOperation.BalanceInfo.Wallet.ProgramName,
                    ProgramType = balanceOperation.BalanceInfo.Wallet.ProgramType.ToDto(),
                    PaymentLimit = limit,
                    Refill = refill,
                    NeedVerifyGuest = paymentBalanceOperation != null ? paymentBalanceOperation.NeedGuestVerification : false
                };
                resultOrder.Add(marketingCampaignOrder);
                initialCampaignOrder++;
            }

            return resultOrder;
        }

        /// <summary>
        /// Resets at most one not-yet-reset pay-from-balance transaction: the one whose external id
        /// matches. If none matches, this is logged rather than thrown.
        /// </summary>
        public void CancelPayment(ISession session, PosOrder order, Guid externalTransactionId)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            if (order == null)
            {
                throw new ArgumentNullException("order");
            }

            if (order.GuestId == null && order.CertificateId == null)
            {
                throw new ArgumentException("Both GuestId and CertificateId can't be null at the same time.");
            }

            // Guest stays null for certificate-only orders, and the repository lookup then
            // searches by certificate and order.
            Guest guest = null;
            if (order.GuestId != null)
            {
                guest = Domain.Repositories.Guest.GetById(session, order.GuestId.Value);
            }

            var transactions = Domain.Repositories.Transaction.GetNotResetPayFromBalanceTransactions(session, guest, order.CertificateId, order.Id);
            var payFromWalletTransaction = transactions.FirstOrDefault(x => x.ExternalTransactionId == externalTransactionId);
            if (payFromWalletTransaction != null)
            {
                Domain.Repositories.Transaction.ResetTransaction(session, payFromWalletTransaction);
            }
            else
            {
                Log.InfoFormat("PayFromWalletTransaction with externalTransactionId {0} not found.", externalTransactionId);
            }
        }

        /// <summary>
        /// Undoes the order's loyalty effects. It resets pay-from-balance transactions for the
        /// guest or certificate, and refill transactions only when there is a guest. It then
        /// reverses guest-category changes recorded for the order. An order with neither guest nor
        /// certificate changes nothing.
        /// </summary>
        public void AbortLoyaltyResult(ISession session, PosOrder order)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            if (order == null)
            {
                throw new ArgumentNullException("order");
            }

            if (order.GuestId != null || order.CertificateId != null)
            {
                Guest guest = null;
                if (order.GuestId != null)
                {
                    guest = Domain.Repositories.Guest.GetById(session, order.GuestId.Value);
                }

                var transactions = Domain.Repositories.Transaction.GetNotResetPayFromBalanceTransactions(session, guest, order.CertificateId, order.Id);
                foreach (var transaction in transactions)
                {
                    Domain.Repositories.Transaction.ResetTransaction(session, transaction);
                }

                // Refill transactions are looked up by guest, so certificate-only orders have none
                // to reset.
                if (guest != null)
                {
                    var refillTransactions = Domain.Repositories.Transaction.GetNotResetRefillWalletFromOrderTransactions(session, guest, order.Id);
                    foreach (var refillTransaction in refillTransactions)
                    {
                        Domain.Repositories.Transaction.ResetTransaction(session, refillTransaction);
                    }
                }
            }

            // Category transactions are reversed by adding opposite transactions, not by deleting
            // the originals. Set transactions are reversed before Remove transactions.
            if (order.GuestId != null)
            {
                var transactions = Domain.Repositories.Transaction.GetAllByOrderId(session, order.Id);
                foreach (var transaction in transactions.OfType<SetGuestCategoryTransaction>())
                {
                    ResetTransaction(session, transaction);
                }

                foreach (var transaction in transactions.OfType<RemoveGuestCategoryTransaction>())
                {
                    ResetTransaction(session, transaction);
                }
            }
        }

        /// <summary>
        /// Reverses a category assignment by removing the binding. A RemoveGuestCategoryTransaction
        /// with the same order, campaign and action is recorded only if the binding existed;
        /// otherwise the mismatch is just logged.
        /// </summary>
        private static void ResetTransaction(ISession session, SetGuestCategoryTransaction transaction)
        {
            var guest = transaction.Guest;
            var category = Domain.Repositories.GuestCategory.GetById(session, transaction.GuestCategoryId);
            if (Domain.Repositories.GuestCategoryBinding.DeleteBindingIfExists(session, guest, category))
            {
                var removeTransaction = new RemoveGuestCategoryTransaction(
                    guest,
                    category.Id,
                    transaction.OrderId.Value,
                    SystemTime.Now,
                    PosToEngineConverter.GetCategoryTransactionDescription(category.Name, category.Id),
                    transaction.MarketingCampaignId,
                    transaction.ActionId);
                Domain.Repositories.Transaction.Add(session, removeTransaction);
                Log.InfoFormat("Delete category {0} from guest {1}.", category.Id, guest.Id);
            }
            else
            {
                Log.InfoFormat(
                    "Cannot delete category {0} from guest {1}, because guest does not have it.",
                    category.Id,
                    guest.Id);
            }
        }

        /// <summary>
        /// Mirror of the method above. It re-adds the binding and records a
        /// SetGuestCategoryTransaction only when AddBinding reports that the guest did not already
        /// have the category.
        /// </summary>
        private static void ResetTransaction(ISession session, RemoveGuestCategoryTransaction transaction)
        {
            var guest = transaction.Guest;
            var category = Domain.Repositories.GuestCategory.GetById(session, transaction.GuestCategoryId);
            if (Domain.Repositories.GuestCategoryBinding.AddBinding(session, guest, category))
            {
                var setTransaction = new SetGuestCategoryTransaction(
                    guest,
                    transaction.GuestCategoryId,
                    transaction.OrderId.Value,
                    SystemTime.NowOffset,
                    PosToEngineConverter.GetCategoryTransactionDescription(category.Name, transaction.GuestCategoryId),
                    transaction.MarketingCampaignId,
                    transaction.ActionId);
                Domain.Repositories.Transaction.Add(session, setTransaction);
                Log.InfoFormat("Set category {0} for guest {1}.", category.Id, guest.Id);
            }
            else
            {
                Log.InfoFormat(
                    "Cannot add category {0} to guest {1}, because guest already has it.",
                    category.Id,
                    guest.Id);
            }
        }
    }
}
