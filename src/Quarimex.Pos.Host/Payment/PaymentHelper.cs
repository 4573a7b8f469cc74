/*
 * Pays parts of an order from loyalty balances, either user wallets or certificates, by adding
 * unconfirmed pay-from-balance transactions to the session. PayFromBalances matches each requested
 * payment to the engine's payment options for the same wallet and skips wallets that already have
 * a non-reset transaction for the order. It then spends the options one after another until the
 * requested sum is covered, and throws if anything is left. PayFromBalance caps each option at its
 * limit, spreads bonus-program sums over order items, requires an active wallet and dispatches by
 * balance source. The wallet and certificate paths check the balance before adding the
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Transaction;
using jalneLio.Common.Domain.DAL;
using jalneLio.Service.Contracts.Front.Exceptions;
using jalneLio.Common.Logging;
using Quarimex.Pos.Host.Properties;
using Quarimex.Pos.Domain;
using jalneLio.Common;
using LoyaltyProgramEngine.WalletOperations;
using LoyaltyProgramEngine.Actions.Payment;
using LoyaltyProgramEngine.Context;
using Quarimex.Pos.Domain.Dal;
using OrderItem = Quarimex.Pos.Domain.BO.OrderItem;

namespace Quarimex.Pos.Host.Payment
{
    public sealed class PaymentHelper
    {
        private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(PaymentHelper));
        /// <summary>
        /// Throws when the session is null or there are no payment options. It also throws if any
        /// requested payment has no option for its wallet or cannot be fully covered.
        /// </summary>
        internal static void PayFromBalances(ISession session, PayRequest request, PosOrder order, IEnumerable<IPaymentFromBalanceInfo> payments)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            if (!payments.Any())
            {
                throw new InvalidOperationException("Loyalty result contains no payment from balance operations.");
            }
            // Stays empty when the order has neither a guest nor a certificate, so no wallet
            // counts as already paid.
            IList<IPayFromBalanceTransaction> balanceTransactions = new List<IPayFromBalanceTransaction>();
            if (order.GuestId != null || order.CertificateId != null)
            {
                // With only a certificate on the order, the guest stays null and the lookup goes
                // by certificate id.
                Domain.BO.Guest guest = null;
                if (order.GuestId != null)
                {
                    guest = Repositories.Guest.GetById(session, (Guid)order.GuestId);
                }
                balanceTransactions = Repositories.Transaction.GetNotResetPayFromBalanceTransactions(session, guest, order.CertificateId, order.Id);
            }

            // Groups the options by balance so each balance maps to all of its options; grouping
            // uses the default equality of the balance type.
            var paymentsDict = payments.GroupBy(p => p.BalanceInfo).ToDictionary(g => g.Key, g => g.ToArray());
            foreach (var requestedPayment in request.Payments)
            {
                decimal paymentNotCoveredSum = requestedPayment.Sum;

                // SingleOrDefault throws if two grouped balances share the wallet id. Finding none
                // means the engine offered nothing for this wallet.
                var balanceInfo = paymentsDict.Keys.SingleOrDefault(balance => balance.Wallet.Id == requestedPayment.WalletId);
                if (balanceInfo == null)
                {
                    throw new InvalidOperationException(
                        string.Format("Loyalty result contains no payment from wallet {0} operations.", requestedPayment.WalletId));
                }

                // A non-reset transaction for this wallet already exists for the order, so the
                // payment is logged and skipped rather than charged again. Two such transactions
                // make SingleOrDefault throw.
                var currentTransaction = balanceTransactions.SingleOrDefault(t => t.Wallet.Id == requestedPayment.WalletId);
                if (currentTransaction != null)
                {
                    Log.WarnFormat(
                        "Unexpected behaviour: trying pay from wallet {0}, when the transaction {1}, connected with the same wallet, already exists.",
                        requestedPayment.WalletId, currentTransaction.Id);
                    continue;
                }

                // Options are spent in grouped order, and each pays at most the sum still
                // uncovered. Example: a request of 100 with limits 60 and 70 pays 60, then 40, and
                // stops at zero.
                foreach (var paymentInfo in paymentsDict[balanceInfo])
                {
                    decimal payedSum = PayFromBalance(
                        session, order, request.TransactionId, paymentInfo, paymentNotCoveredSum, balanceInfo.Wallet.ProgramType == LoyaltyProgramEngine.Context.ProgramType.BonusProgram);
                    paymentNotCoveredSum -= payedSum;

                    if (paymentNotCoveredSum == 0)
                    {
                        break;
                    }
                }

                // A positive remainder means the limits together fell short. Example: a request of
                // 100 with a single limit of 60 leaves 40 and throws.
                if (paymentNotCoveredSum > 0)
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Failed to fulfill payment from wallet {0}, {1} left after all payments.",
                            requestedPayment.WalletId,
                            paymentNotCoveredSum));
                }
            }
        }

        /// <summary>
        /// Returns the sum actually charged, which is the smaller of the requested sum and the
        /// limit; the caller subtracts it from what is still uncovered.
        /// </summary>
        private static decimal PayFromBalance(ISession session, PosOrder order, Guid transactionId,
                                   IPaymentFromBalanceInfo payment, decimal requestedPaySum, bool isBonusProgram)
        {
            int? count = null;

            // Example: a request of 150 against a limit of 120 charges 120.
            decimal sum = Math.Min(requestedPaySum, payment.PaymentLimit.Sum);

            // For integer limits, the strategy turns the requested sum into a unit count over the
            // masked items, and that count is capped by the limit's count. Non-integer limits
            // leave the count null. PayFromUserWallet needs a count exactly when the wallet
            // belongs to a bonus program.
            if (payment.PaymentLimit.IsInteger)
            {
                var strategy = new MostExpensiveDistributeIntegerPaymentStrategy();
                int paid = strategy.GetAmountByPaySum(payment.PaymentLimit.MaskItems, requestedPaySum);
                count = Math.Min(payment.PaymentLimit.Count, paid);
            }

            // The wallet is read by id from the repository and must be active for both source
            // types.
            var wallet = Repositories.Wallet.GetById(session, payment.BalanceInfo.Wallet.Id);

            if (!wallet.IsActive)
            {
                throw new JalneLioException(string.Format("Can't use wallet ({0}) because it is not active.)", wallet),
                    Resources.UserWalletIsNotActive);
            }
            var balanceInfo = payment.BalanceInfo;
            // A negative balance is allowed for offline payments as well as for options that
            // permit a minus balance; only the user-wallet path uses this flag.
            var allowNegative = payment.AllowMinusBalance || payment.IsOffline;
            // For bonus programs, the charged sum is spread over the masked items in order, and
            // each item takes at most what bonuses have not yet paid of it. Example: a sum of 50
            // over items with 30 and 40 still open gives 30, then 20.
            if (isBonusProgram)
            {
                decimal paidSumRest = sum;
                foreach (LoyaltyOrderItem paidItem in payment.PaymentLimit.MaskItems)
                {
                    if (paidSumRest == 0)
                    {
                        break;
                    }

                    // Single throws if a masked item matches no order item or more than one.
                    OrderItem orderItem = order.Items.Single(i => paidItem.SourceItemId == i.Id);
                    decimal paidBySum = Math.Min(paidSumRest, orderItem.SumAfterAllDiscounts - orderItem.SumPaidByBonuses);
                    paidSumRest -= paidBySum;
                    orderItem.SumPaidByBonuses += paidBySum;
                }

                // The order's items are updated here, before the wallet or certificate checks in
                // the switch run.
                Repositories.Order.Update(order);
            }

            // Any source other than a user wallet or a certificate throws.
            switch (balanceInfo.BalanceSourceType)
            {
                case BalanceSourceType.UserWallet:
                    PayFromUserWallet(
                        session,
                        balanceInfo.Id,
                        sum,
                        order,
                        transactionId,
                        payment.MarketingCampaignId,
                        allowNegative,
                        count,
                        payment.IsOffline,
                        payment.SendCustomSms);
                    break;
                case BalanceSourceType.Certificate:
                    PayFromCertificate(session, balanceInfo.Id, sum, order, wallet, transactionId, payment.MarketingCampaignId, payment.IsOffline);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("BalanceSourceType");
            }

            // The whole capped sum is returned, whether or not the bonus spreading used all of it.
            return sum;
        }

        /// <summary>
        /// For user wallets, only the deleted flag is checked.
        /// </summary>
        private static void CheckUserWallet(UserWallet uw)
        {
            if (uw.IsDeleted)
            {
                throw new JalneLioException(
                    string.Format("Can't use userWallet={0}, because it is deleted.", uw.Id),
                    Resources.UserWalletIsDeleted);
            }
        }
        /// <summary>
        /// CanBeUsed skips every check. Otherwise the first failing reason is thrown, checked in
        /// the order activation, block, expiry, deletion. If none applies, the method returns
        /// without error.
        /// </summary>
        private static void CheckCertificate(Domain.BO.Certificate.Certificate certificate)
        {
            if (certificate.CanBeUsed)
            {
                return;
            }

            if (!certificate.IsActivated)
            {
                throw new JalneLioException(
                    string.Format("Can't use certificate ({0}), because it is not active.", certificate),
                    Resources.CertificateIsNotActivated);
            }
            if (certificate.IsBlocked)
            {
                throw new JalneLioException(
                    string.Format("Can't use certificate ({0}), because it is blocked.", certificate),
                    Resources.CertificateIsBlocked);
            }
            if (certificate.IsExpired)
            {
                throw new JalneLioException(
                    string.Format("Can't use certificate ({0}), because it is expired.", certificate),
                    Resources.CertificateIsExpired);
            }
            if (certificate.IsDeleted)
            {
                throw new JalneLioException(
                    string.Format("Can't use certificate ({0}), because it is deleted.", certificate),
                    Resources.CertificateIsDeleted);
            }
        }

        private static void PayFromUserWallet(
            ISession session,
            Guid userWalletId,
            decimal paymentSum,
            PosOrder order,
            Guid? externalTransactionId,
            Guid marketingCampaignId,
            bool allowNegative,
            int? count,
            bool isOffline,
            bool sendCustomSms)
        {
            var transactionTime = SystemTime.NowOffset;
            UserWallet uWallet = Repositories.UserWallet.GetById(session, userWalletId);
            CheckUserWallet(uWallet);

            // Bonus-program wallets count whole units, so a count must be present exactly when the
            // program is a bonus program; a mismatch either way throws.
            bool walletIsInteger = (uWallet.Wallet.Program.ProgramType == Domain.BO.ProgramType.BonusProgram);
            if (walletIsInteger != count.HasValue)
            {
                throw new ArgumentException(
                    string.Format(
                        "Trying to pay sum {0} with integer count {1}, while program type {2} for wallet ({3}) does not allow this.",
                        paymentSum,
                        count,
                        uWallet.Wallet.Program.ProgramType,
                        userWalletId));
            }
            decimal accurateBalance = Repositories.UserWallet.GetAccurateBalance(session, uWallet);

            // Integer wallets compare the balance with the unit count and other wallets compare it
            // with the money sum. Example: a balance of 5 against a count of 7 fails, whatever the
            // sum.
            if (!allowNegative)
            {
                // Only allow to pay with money we actually have in the wallet
                if ((walletIsInteger && accurateBalance < count.Value) || (!walletIsInteger && accurateBalance < paymentSum))
                {
                    throw new JalneLioException(
                        string.Format(
                            "Not enough money in user wallet {0} to pay: userWallet.Balance={1}, walletIsInteger={2}, to pay={3}.",
                            userWalletId,
                            accurateBalance,
                            walletIsInteger,
                            walletIsInteger ? (decimal)count : paymentSum),
                        Resources.NotEnoughMoneyOnUserWalletBalance);
                }
            }

            // The sum is negated because the payment debits the balance. The certificate argument
            // is null on this path, and the balance read above is stored with the transaction.
            PayFromBalanceTransactionUnconfirmed payT = new PayFromBalanceTransactionUnconfirmed(
                order.Id, uWallet.Guest, null, uWallet.Wallet, -paymentSum, accurateBalance, transactionTime)
            {
                ExternalTransactionId = externalTransactionId,
                MarketingCampaignId = marketingCampaignId,
                SendCustomSms = sendCustomSms,
            };
            // Offline payments get the overdraft description.
            if (isOffline)
            {
                payT.Description = Resources.OverdraftPayment;
            }

            if (count.HasValue)
            {
                // The count is negated like the sum, so a payment of 3 units is stored as -3.
                payT.Count = -count;
            }

            Repositories.Transaction.Add(session, payT);
        }

        private static PayFromBalanceTransactionUnconfirmed PayFromCertificate(
            ISession session,
            Guid certificateId,
            decimal paymentSum,
            PosOrder order,
            Domain.BO.Wallet wallet,
            Guid? externalTransactionId,
            Guid marketingCampaignId,
            bool isOffline)
        {
            DateTimeOffset transactionTime = SystemTime.NowOffset;
            Domain.BO.Certificate.Certificate certificate = Repositories.Certificate.GetById(session, certificateId);
            CheckCertificate(certificate);
            // The check runs only when the order has a guest and the certificate is bound to a
            // guest, either locally or on the main server. The local guest id must then equal the
            // order's. A certificate that has only a main-server guest id therefore throws,
            // because its local id is null.
            if (order.GuestId != null && (certificate.GuestId != null || certificate.MainServerGuestId != null))
            {
                if (order.GuestId != certificate.GuestId)
                {
                    throw new JalneLioException(
                        string.Format(
                            "Certificate ({0}) belongs to guest ({1}). Order is binded to guest ({2}).",
                            certificate, certificate.GuestIdForLog, order.GuestId),
                        string.Format(
                            Resources.CertificateBelongsToGuestDifferentFromOrder,
                            certificate.Number));
                }
            }
            // Amounts not yet sent are added to the stored balance. Example: a balance of 100 with
            // -30 returned here leaves 70 available.
            decimal notCleanedSum = Repositories.Transaction.GetNotSentCertificateTransactionsSum(session, certificate);
            decimal accurateBalance = certificate.Balance + notCleanedSum;

            // Allowing a minus balance and being offline do not lift this check, unlike on the
            // wallet path.
            if (accurateBalance < paymentSum)
            {
                throw new JalneLioException(
                    string.Format(
                        "Not enough money on certificate balance {0} to pay: balance={1}, to pay={2}.",
                        certificateId,
                        accurateBalance,
                        paymentSum),
                    Resources.NotEnoughMoneyOnCertificateBalance);
            }

            // The transaction's guest comes from the order, not from the certificate.
            var guest = order.GuestId == null ? null : Repositories.Guest.GetById(session, (Guid)order.GuestId);
            var payT = new PayFromBalanceTransactionUnconfirmed(
                order.Id, guest, certificateId, wallet, -paymentSum, accurateBalance, transactionTime)
            {
                ExternalTransactionId = externalTransactionId,
                MarketingCampaignId = marketingCampaignId,
            };
            if (isOffline)
            {
                payT.Description = Resources.OverdraftPayment;
            }
            Repositories.Transaction.Add(session, payT);

            return payT;
        }
    }
}
