/*
 * Exposes the POS-facing loyalty service: issuing access tokens, authorizing guests, checking
 * orders in and updating them through the loyalty engine, picking and pricing combos, paying from
 * guest or certificate balances, and closing, refunding, resetting or aborting orders. Most
 * result-returning operations go through TryGetThroughCache. It returns a non-null result from a
 * per-operation OperativeCache, or else computes it inside a transacted call with the matching
 * Internal method. Order-dependent requests are computed under a per-order lock taken from
 * orderIdLocks. Mutating endpoints take the same lock and, once their work succeeds, drop the
 * order's entries from the order-dependent caches. The single service instance is shared by
 * concurrent calls, so the caches, the lock dictionary and syncObject are shared state, and Pay
 * and Close refuse orders that are already closed.
 */
namespace Quarimex.Pos.Host
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.ServiceModel;
    using System.Text;
    using System.Threading.Tasks;

    using Quarimex.Pos.Contracts;
    using Quarimex.Pos.Contracts.Data;
    using Quarimex.Pos.Contracts.Exceptions;
    using Quarimex.Pos.Contracts.Extensions;
    using Quarimex.Pos.Contracts.Helpers;
    using Quarimex.Pos.Converters;
    using Quarimex.Pos.Converters.Deliveries;
    using Quarimex.Pos.Domain;
    using Quarimex.Pos.Domain.BO;
    using Quarimex.Pos.Domain.BO.Certificate;
    using Quarimex.Pos.Domain.BO.Coupon;
    using Quarimex.Pos.Domain.BO.Guests;
    using Quarimex.Pos.Domain.BO.Monitoring;
    using Quarimex.Pos.Domain.BO.Transaction;
    using Quarimex.Pos.Domain.Dal;
    using Quarimex.Pos.Host.Converter;
    using Quarimex.Pos.Host.Extensions;
    using Quarimex.Pos.Host.Loyalty;
    using Quarimex.Pos.Host.Properties;

    using iikoBiz.Auth.Security;

    using jalneLio.Common;
    using jalneLio.Common.Domain.BO.DB;
    using jalneLio.Common.Exceptions;
    using jalneLio.Common.Helpers;
    using jalneLio.Common.Hibernate;
    using jalneLio.Common.Hibernate.DAL;
    using jalneLio.Common.Logging;
    using jalneLio.Service.Contracts.Front.ArgumentExceptions;
    using jalneLio.Service.Contracts.Front.Exceptions;

    using JetBrains.Annotations;

    using LoyaltyProgramEngine;
    using LoyaltyProgramEngine.Actions;
    using LoyaltyProgramEngine.Actions.AutoComboPicker;
    using LoyaltyProgramEngine.Context;
    using LoyaltyProgramEngine.Operations;

    using Newtonsoft.Json;

    using NHibernate;
    using NHibernate.Util;

    using Resto.Framework.Common;

    using CalculateComboPriceResult = Quarimex.Pos.Contracts.Data.CalculateComboPriceResult;
    using AuthType = Domain.BO.AuthType;
    using Certificate = Domain.BO.Certificate.Certificate;
    using ChequeGenerationMode = Quarimex.Pos.Contracts.Data.ChequeGenerationMode;
    using ComboGroupInfo = Quarimex.Pos.Contracts.Data.ComboGroupInfo;
    using ComboSpecification = Quarimex.Pos.Contracts.Data.ComboSpecification;
    using DiscountsMode = LoyaltyProgramEngine.Context.DiscountsMode;
    using MarketingCampaignAction = Domain.BO.MarketingCampaignAction;
    using Order = Domain.BO.PosOrder;
    using PaymentLimit = Quarimex.Pos.Contracts.Data.PaymentLimit;
    using WalletPayment = Quarimex.Pos.Contracts.Data.WalletPayment;

    [ServiceBehavior(
        Name = "QuarimexService",
        InstanceContextMode = InstanceContextMode.Single,
        UseSynchronizationContext = false,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    [CallbackBehavior(UseSynchronizationContext = false)]
    public sealed partial class QuarimexPosController : BaseQuarimexController, IQuarimexService
    {
        /// <summary>
        /// Separate logger that receives the JSON of a Close request when its retry has also
        /// failed, so such requests are kept apart from the main Log.
        /// </summary>
        private static readonly ILog FailedCloseLog = IikoBizLogManager.GetLogger("FailedCloseRequests");

        /// <summary>
        /// Loyalty calculation, committing, payment from balances, cancellation and abort are all
        /// delegated to this service; the controller only prepares orders and engine contexts for
        /// it.
        /// </summary>
        private readonly QuarimexPosLoyaltyService loyaltyService;
        /// <summary>
        /// Passed into every LoyaltyEngineContextBuilder and into PayFromBalances; this class never
        /// queries it directly.
        /// </summary>
        private readonly OfflineStatusChecker offlineStatusChecker;
        /// <summary>
        /// One cache per cached operation, all built with the same TTL in the constructor. Checkin
        /// and UpdateOrder use separate instances even though both return CheckinResult, so entries
        /// stored by one operation are looked up only by that operation.
        /// </summary>
        private readonly OperativeCache<CheckinResult> checkinCache;
        private readonly OperativeCache<CheckinResult> updateCache;
        /// <summary>
        /// This cache and the two combo price caches below are not in OrderDependentCaches, so
        /// order mutations and ResetCaches leave their entries untouched.
        /// </summary>
        private readonly OperativeCache<OptimalCombosResult> bestCombosPickCache;
        private readonly OperativeCache<CloseResult> closeCache;
        private readonly OperativeCache<RefundResult> refundCache;
        private readonly OperativeCache<decimal?> getComboProductPriceCache;
        private readonly OperativeCache<CalculateComboPriceResult> checkAndGetComboPriceCache;
        /// <summary>
        /// Registered as order dependent, so Pay, Close and the other mutations for an order drop
        /// its cached payment list.
        /// </summary>
        private readonly OperativeCache<CheckinResult> getPaymentsCache;
        private readonly OperativeCache<AuthorizeResult> authorizeCache;

        /// <summary>
        /// Terminal id constant kept alongside the terminal-id logic of this class.
        /// </summary>
        internal const string DefaultTerminalId = "unknown";

        /// <summary>
        /// Caches whose entries RemoveOrderFromCaches drops for one order and ResetCaches clears
        /// entirely; the constructor fills it with six of the nine caches.
        /// </summary>
        internal IList<IOrderDependentCache> OrderDependentCaches =
            new List<IOrderDependentCache>();

        /// <summary>
        /// Encrypts the access token data built in GetAccessToken into the string returned to the
        /// client.
        /// </summary>
        private readonly iikoBiz.Auth.Security.IAccessTokenService<IAccessTokenData, IAccessToken> apiAccessTokenService;

        /// <summary>
        /// Handed to every LoyaltyEngineContextBuilder created here.
        /// </summary>
        private readonly ILoyaltyEnginePrintService loyaltyEnginePrintService;
        /// <summary>
        /// Handed to every LoyaltyEngineContextBuilder and to PayFromBalances.
        /// </summary>
        private readonly midaRex.Pos.Synchronization.Services.PosMonitoringService posMonitoringService;
        /// <summary>
        /// Receives execution times: cache hits are reported from TryGetThroughCache with the flag
        /// true, computed calls from LogExecutionTime with false.
        /// </summary>
        private readonly midaRex.Pos.Synchronization.Metrics.IExecTimeMetricService execTimeMetricService;
        /// <summary>
        /// One lock object per order id, created on demand by LockOrder and removed about five
        /// minutes after each acquisition by TryCleanupOrderLockObject. Because the service
        /// instance serves concurrent calls, all requests for the same order in this process meet
        /// here.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, object> orderIdLocks = new ConcurrentDictionary<Guid, object>();
        /// <summary>
        /// Forwarded to every loyalty context builder; not read elsewhere in this class.
        /// </summary>
        private readonly bool isLoyaltyTraceEnabled;
        /// <summary>
        /// Serializes every GetAccessToken call on the shared instance.
        /// </summary>
        private readonly object syncObject = new object();

        /// <summary>
        /// Only stores dependencies and builds the caches; sessionManager and syncService go to the
        /// base constructor.
        /// </summary>
        public QuarimexPosController(
            HibernateSessionManager sessionManager,
            QuarimexPosLoyaltyService loyaltyService,
            midaRex.Pos.Synchronization.Services.UniformSynchronizeService syncService,
            OfflineStatusChecker offlineStatusChecker,
            IAccessTokenService<IAccessTokenData, IAccessToken> apiAccessTokenService,
            TimeSpan? cacheTtl,
            ILoyaltyEnginePrintService loyaltyEnginePrintService,
            midaRex.Pos.Synchronization.Services.PosMonitoringService posMonitoringService,
            midaRex.Pos.Synchronization.Metrics.IExecTimeMetricService execTimeMetricService,
            bool isLoyaltyTraceEnabled)
			: base(sessionManager, syncService)
        {
            this.loyaltyService = loyaltyService;
            this.offlineStatusChecker = offlineStatusChecker;
            this.apiAccessTokenService = apiAccessTokenService;
            this.loyaltyEnginePrintService = loyaltyEnginePrintService;
            this.posMonitoringService = posMonitoringService;
            this.isLoyaltyTraceEnabled = isLoyaltyTraceEnabled;
            this.execTimeMetricService = execTimeMetricService;

            // cacheTtl is passed unchanged to each cache, including when it is null;
            // OperativeCache decides what that means.
            checkinCache = new OperativeCache<CheckinResult>(cacheTtl);
            updateCache = new OperativeCache<CheckinResult>(cacheTtl);
            bestCombosPickCache = new OperativeCache<OptimalCombosResult>(cacheTtl);
            closeCache = new OperativeCache<CloseResult>(cacheTtl);
            refundCache = new OperativeCache<RefundResult>(cacheTtl);
            getComboProductPriceCache = new OperativeCache<decimal?>(cacheTtl);
            checkAndGetComboPriceCache = new OperativeCache<CalculateComboPriceResult>(cacheTtl);
            getPaymentsCache = new OperativeCache<CheckinResult>(cacheTtl);
            authorizeCache = new OperativeCache<AuthorizeResult>(cacheTtl);

            // Registering a cache here is what makes a cache miss on an order-dependent request,
            // and each of Pay, CancelPay, Reset, Abort, BindCertificate and UnbindGuestFromOrder,
            // drop its entries for that order.
            OrderDependentCaches.AddRange(new IOrderDependentCache[]
                                              {
                                                  checkinCache,
                                                  updateCache,
                                                  closeCache,
                                                  refundCache,
                                                  getPaymentsCache,
                                                  authorizeCache,
                                              });
        }

        #region Implementation of IQuarimexService

        /// <summary>
        /// Validates credentials and protocol, derives a terminal id, records client info and
        /// returns an encrypted token valid for one hour. The whole lambda runs through
        /// CallTransactedWrapException with Resources.GetAccessTokenFailed as its error message.
        /// </summary>
        public string GetAccessToken(string userName, string password, [CanBeNull] string terminalId = null, [CanBeNull] string clientProtocol = null,
            string clientType = null, string machineName = null, string rmsVersion = null)
        {
            // The lock covers the database work too, so two logins in this process never create or
            // update PosClientInfo rows at the same time.
            lock (syncObject)
            {
                Func<ISession, string> createToken =
                    session =>
                    {
                        // Blank credentials are rejected before any database access; the password
                        // only ever appears masked by StrongMask in messages.
                        if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                        {
                            throw new InvalidOperationException(
                                "Wrong user name [" + userName + "] or password [" + password.StrongMask() + "]. Both should not be empty");
                        }

                        // Version3 is used when the client sends no protocol. A value that fails
                        // parsing or is above CommonConstants.CurrentClientProtocol is rejected
                        // with HTTP 417 (ExpectationFailed), and the message gives the highest
                        // supported number.
                        Domain.BO.ClientProtocol protocolVersion = Domain.BO.ClientProtocol.Version3;
                        if (!string.IsNullOrEmpty(clientProtocol))
                        {
                            if (!EnumUtils.TryParseAndCheck(clientProtocol, ref protocolVersion) ||
                                protocolVersion > CommonConstants.CurrentClientProtocol)
                            {
                                throw new ApiException(
                                    $"Wrong client protocol version [{clientProtocol}]. Highest supported version is [{(int)CommonConstants.CurrentClientProtocol}].",
                                    HttpStatusCode.ExpectationFailed);
                            }
                        }

                        // Any exception while reading PosSettings or checking credentials is
                        // logged and treated as a failed check, so the caller gets the same
                        // wrong-credentials error as for a bad password.
                        var isValid = false;
                        try
                        {
                            var posSettings = session.GetSingleton<PosSettings>();
                            isValid = IsValid(userName, password, posSettings, session);
                        }
                        catch (Exception e)
                        {
                            var error = "Wrong user name [" + userName + "] or password [" + password.StrongMask() + "].";
                            Log.Error(error, e);
                        }

                        if (!isValid)
                        {
                            throw new InvalidOperationException(
                                "Wrong user name [" + userName + "] or password [" + password.StrongMask() + "].");
                        }

                        // The terminal id must be derived before UpdatePosClientInfo, which keys
                        // its row by it, and before the token data embeds it.
                        var type = GetPosClientType(clientType);
                        terminalId = CreateTerminalId(terminalId, type, userName);
                        UpdatePosClientInfo(session, terminalId, protocolVersion, type, machineName, rmsVersion);

                        // Token lifetime is fixed at one hour, and the terminal id derived above
                        // is carried inside the token.
                        var accessTokenData = BaseAccessTokenService.GetAccessTokenData(userName, TimeSpan.FromHours(1), terminalId);
                        return this.apiAccessTokenService.Encrypt(accessTokenData);
                    };

                return this.CallTransactedWrapException(
                    createToken,
                    Resources.GetAccessTokenFailed,
                    nameof(this.GetAccessToken));
            }
        }

        /// <summary>
        /// Accepts either the single login and password stored in PosSettings, compared as plain
        /// strings, or an ApiClient whose user name matches and whose PasswordHash equals
        /// PasswordHelper.GetPasswordHash(password). Only the first ApiClient with that user name
        /// is checked.
        /// </summary>
        private static bool IsValid(string userName, string password, PosSettings posSettings, ISession session)
        {
            if (userName == posSettings.Login && password == posSettings.Password)
            {
                return true;
            }

            var apiClient = Domain.Repositories.ApiClient.GetAll(session).FirstOrDefault(ac => ac.UserName == userName);
            if (apiClient == null)
                return false;

            if (apiClient.PasswordHash == PasswordHelper.GetPasswordHash(password))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Three cases. For the IikoOffice client type a terminalId is required; it is
        /// URI-unescaped and Base64-decoded into the thread-local user agent, and the id returned
        /// is the hash code of the raw terminalId as text. Other clients with a non-blank
        /// terminalId get it back unchanged. Otherwise the id is the client address, or the user
        /// name when no address is known, followed by the user agent's hash code.
        /// </summary>
        private static string CreateTerminalId(string terminalId, PosClientType type, string userName)
        {
            // Read before the IikoOffice branch overwrites the value, so the warning below reports
            // what the client itself sent.
            var userAgent = ThreadLocalCollection.GetValueOrDefault(ThreadLocalCollection.ClientUserAgentPropertyName);

            if (type == PosClientType.IikoOffice)
            {
                if (terminalId == null)
                {
                    throw new ApiException("Unrecognized or empty BackOffice terminalId.", HttpStatusCode.ExpectationFailed);
                }
                // The decoded text replaces the thread-local user agent for the rest of this call,
                // so UpdatePosClientInfo later stores it as the client details.
                var terminal = Uri.UnescapeDataString(terminalId).FromBase64();
                ThreadLocalCollection.SetValue(ThreadLocalCollection.ClientUserAgentPropertyName, terminal);

                if (userAgent != null)
                {
                    Log.Warn("BackOffice terminal sent non-empty UserAgent value: " + userAgent + ", terminal: " + terminal + ".");
                }

                // The hash is taken from the encoded terminalId string as received, not from the
                // decoded text.
                return terminalId.GetHashCode().ToString();
            }

            if (!terminalId.IsNullOrWhiteSpace())
            {
                return terminalId;
            }

            var clientAddress = ThreadLocalCollection.GetValueOrDefault(ThreadLocalCollection.ClientAddressPropertyName);
            if (clientAddress == null)
            {
                clientAddress = userName;
            }

            // With no user agent the null-conditional yields null, concatenation leaves a trailing
            // space and Trim removes it: user "pos1" with no address and no agent becomes "pos1".
            return (clientAddress + " " + userAgent?.GetHashCode()).Trim();
        }

        /// <summary>
        /// Creates or updates the PosClientInfo row for the terminal id. The address falls back to
        /// the terminal id when no client address is known, and the details are the user agent as
        /// it stands after CreateTerminalId. For an existing row the differences are logged first,
        /// because LogClientInfoChanges compares against the stored values before Update overwrites
        /// them.
        /// </summary>
        private static void UpdatePosClientInfo(
	        ISession session,
	        string terminalId,
	        Domain.BO.ClientProtocol protocol,
	        PosClientType clientType,
	        string machineName,
	        string rmsVersion)
        {
            var address = ThreadLocalCollection.GetValueOrDefault(ThreadLocalCollection.ClientAddressPropertyName) ?? terminalId;
            var details = ThreadLocalCollection.GetValueOrDefault(ThreadLocalCollection.ClientUserAgentPropertyName);
            var clientInfo = Domain.Repositories.PosClientInfo.TryGetByTerminal(session, terminalId);
            if (clientInfo == null)
            {
                clientInfo = new PosClientInfo(terminalId, protocol, clientType, machineName, rmsVersion, address, details);
                Domain.Repositories.PosClientInfo.Add(session, clientInfo);
                // A new row has nothing to compare with, so no change log is written.
                return;
            }

            LogClientInfoChanges(clientInfo, protocol, clientType, machineName, rmsVersion, address, details);

            clientInfo.Update(protocol, clientType, machineName, rmsVersion, address, details);
            Domain.Repositories.PosClientInfo.Update(session, clientInfo);
        }

        /// <summary>
        /// Null or empty input gives the enum default without a warning. Unparseable input only
        /// logs a warning, so a bad client type never fails the login; the result is whatever
        /// TryParseAndCheck left in the variable, which starts at the default.
        /// </summary>
        private static PosClientType GetPosClientType(string clientType)
        {
            var posClientType = default(PosClientType);

            if (
                !string.IsNullOrEmpty(clientType) &&
                !EnumUtils.TryParseAndCheck(clientType, ref posClientType)
            )
            {
                Log.Warn("Wrong client type (" + clientType + ") specified in request.");
            }

            return posClientType;
        }

        /// <summary>
        /// Adds one line for each field that differs, with enum values written as numbers, and
        /// writes a single warning only when at least one field changed.
        /// </summary>
        private static void LogClientInfoChanges(PosClientInfo clientInfo, Domain.BO.ClientProtocol clientProtocol, PosClientType clientType,
            string machineName, string rmsVersion, string address, string details)
        {
            var stringBuilder = new StringBuilder();

            if (clientInfo.ClientProtocol != clientProtocol)
            {
                stringBuilder.AppendLine($"Client protocol changed from {(int)clientInfo.ClientProtocol} to {(int)clientProtocol}.");
            }

            if (clientInfo.PosClientType != clientType)
            {
                stringBuilder.AppendLine($"Client type changed from {(int)clientInfo.PosClientType} to {(int)clientType}.");
            }

            if (clientInfo.MachineName != machineName)
            {
                stringBuilder.AppendLine($"Machine name changed from {clientInfo.MachineName} to {machineName}.");
            }

            if (clientInfo.RmsVersion != rmsVersion)
            {
                stringBuilder.AppendLine($"RMS version changed from {clientInfo.RmsVersion} to {rmsVersion}.");
            }

            if (clientInfo.Address != address)
            {
                stringBuilder.AppendLine($"Address changed from {clientInfo.Address} to {address}.");
            }

            if (clientInfo.Details != details)
            {
                stringBuilder.AppendLine($"Details changed from {clientInfo.Details} to {details}.");
            }

            if (stringBuilder.Length > 0)
            {
                Log.Warn($"POS client info changed for terminalId {clientInfo.TerminalId}:{Environment.NewLine}{stringBuilder}");
            }
        }

        /// <summary>
        /// Returned from checkinCache when an earlier identical request left a non-null result;
        /// otherwise computed by CheckinInternal as described in TryGetThroughCache.
        /// </summary>
        public CheckinResult Checkin(CheckinRequest request)
        {
            return this.TryGetThroughCache(
                this.checkinCache,
                request,
                this.CheckinInternal,
                Resources.CheckinOperationFailed,
                nameof(this.Checkin));
        }
        /// <summary>
        /// Cached in authorizeCache, which is order dependent, so later mutations of the order drop
        /// the cached authorization.
        /// </summary>
        public AuthorizeResult Authorize(AuthorizeRequest request)
        {
            return this.TryGetThroughCache(
                this.authorizeCache,
                request,
                this.AuthorizeInternal,
                Resources.AuthorizeOperationFailed,
                nameof(this.Authorize));
        }

        /// <summary>
        /// Not cached. Runs under the order lock, and the caches are cleared inside the same lambda
        /// after the unbinding, so a failure in UnbindGuestFromOrderInternal leaves cached entries
        /// as they were.
        /// </summary>
        public void UnbindGuestFromOrder(UnbindGuestFromOrderRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            using (this.LockOrder(request))
            using (LogExecutionTime())
            {
                this.RunTransactedCallContextWrapException(
                    ctx =>
                    {
                        this.UnbindGuestFromOrderInternal(ctx, request);
                        this.RemoveOrderFromCaches(request);
                    },
                    Resources.CannotUnbindGuestFromOrder,
                    nameof(this.UnbindGuestFromOrderInternal));
            }
        }

        /// <summary>
        /// Cached in updateCache; on a miss UpdateOrderInternal creates or updates the order and
        /// recalculates loyalty.
        /// </summary>
        public CheckinResult UpdateOrder(UpdateOrderRequest request)
        {
            return this.TryGetThroughCache(
                this.updateCache,
                request,
                this.UpdateOrderInternal,
                Resources.UpdateOrderOperationFailed,
                nameof(this.UpdateOrder));
        }

        /// <summary>
        /// bestCombosPickCache is not in OrderDependentCaches, so mutations of the order do not
        /// drop a cached pick.
        /// </summary>
        public OptimalCombosResult GetOptimalCombos(GetOptimalCombosRequest request)
        {
            return this.TryGetThroughCache(
                this.bestCombosPickCache,
                request,
                this.PickOptimalCombosInternal,
                Resources.PickOptimalCombosOperationFailed,
                nameof(this.GetOptimalCombos));
        }

        /// <summary>
        /// Writes to the database, so it skips the caches and instead drops the order's cached
        /// results once PayInternal has succeeded. The lock is taken before the timer starts, so
        /// time spent waiting for another call on the same order is not counted in the logged time.
        /// </summary>
        public void Pay(PayRequest request)
        {
            using (this.LockOrder(request))
            using (LogExecutionTime())
            {
                this.RunTransactedCallContextWrapException(
                    ctx =>
                    {
                        this.PayInternal(ctx, request);
                        this.RemoveOrderFromCaches(request);
                    },
                    Resources.PayOperationFailed,
                    nameof(this.Pay));
            }
        }

        /// <summary>
        /// A failed first attempt is retried once through the same cached path. If the retry also
        /// throws, the request is written as JSON to FailedCloseLog and the second exception
        /// propagates to the caller.
        /// </summary>
        public CloseResult Close(CloseRequest request)
        {
            try
            {
                return this.TryGetThroughCache(
                    this.closeCache,
                    request,
                    this.CloseInternal,
                    Resources.CloseOperationFailed,
                    nameof(this.Close));
            }
            catch (Exception)
            {
                try
                {
                    return TryGetThroughCache(
                        this.closeCache,
                        request,
                        this.CloseInternal,
                        Resources.CloseOperationFailed,
                        nameof(this.Close));
                }
                catch (Exception)
                {
                    FailedCloseLog.Info(request.ToJson());
                    throw;
                }
            }
        }

        /// <summary>
        /// Same lock, transaction and cache-clearing pattern as Pay; the order's cached results are
        /// dropped only after CancelPayInternal succeeds.
        /// </summary>
        public void CancelPay(CancelPayRequest request)
        {
            using (this.LockOrder(request))
            using (LogExecutionTime())
            {
                this.RunTransactedCallContextWrapException(
                    ctx =>
                    {
                        this.CancelPayInternal(ctx, request);
                        this.RemoveOrderFromCaches(request);
                    },
                    Resources.CancelPayOperationFailed,
                    nameof(this.CancelPay));
            }
        }

        /// <summary>
        /// Cached in refundCache; RefundInternal returns a non-null result, so a repeated identical
        /// request is answered from the cache.
        /// </summary>
        public RefundResult Refund(RefundRequest request)
        {
            return this.TryGetThroughCache(
                this.refundCache,
                request,
                this.RefundInternal,
                Resources.RefundOperationFailed,
                nameof(this.Refund));
        }

        /// <summary>
        /// Turns a refund by order number into an ordinary RefundRequest. In its own transaction it
        /// finds the latest order with that number, requires its SumAfterAllDiscounts to equal the
        /// given sum exactly, and builds a request for that order id with a new Guid as the second
        /// argument. It then takes the order lock and calls Refund, which takes the same order's
        /// lock again through TryGetThroughCache on the same thread.
        /// </summary>
        public RefundResult RefundExternal(RefundExternalRequest request)
        {
            RefundRequest refundRequest;
            using (this.LogExecutionTime(nameof(this.RefundExternal) + ".GetNewRequest"))
            {
                refundRequest = this.CallTransactedWrapException(
                    session =>
                    {
                        var order = Domain.Repositories.Order.TryGetLastByNumber(request.OrderNumber);
                        if (order == null)
                        {
                            throw new JalneLioException($"Order with number {request.OrderNumber} not found.", Resources.RefundOperationFailed);
                        }

                        // No tolerance is applied: an order sum of 1250.00 matches a request of
                        // 1250.00, but 1249.99 throws.
                        if (order.SumAfterAllDiscounts != request.OrderSum)
                        {
                            throw new JalneLioException(
                                $"Order with number {request.OrderNumber} has different sum. Request sum: {request.OrderSum}, order sum: {order.SumAfterAllDiscounts}",
                                Resources.RefundOperationFailed);
                        }

                        return new RefundRequest(order.Id, Guid.NewGuid());
                    },
                    Resources.RefundOperationFailed,
                    nameof(this.RefundExternal));
            }

            using (this.LockOrder(refundRequest))
            using (this.LogExecutionTime())
            {
                return this.Refund(refundRequest);
            }
        }


        /// <summary>
        /// Same pattern as Pay; the order's cached results are dropped only after ResetInternal
        /// succeeds.
        /// </summary>
        public void Reset(ResetRequest request)
        {
            using (this.LockOrder(request))
            using (LogExecutionTime())
            {
                this.RunTransactedCallContextWrapException(
                    ctx =>
                    {
                        this.ResetInternal(ctx, request);
                        this.RemoveOrderFromCaches(request);
                    },
                    Resources.ResetOperationFailed,
                    nameof(this.Reset));
            }
        }

        /// <summary>
        /// Same pattern as Pay; the order's cached results are dropped only after AbortInternal
        /// succeeds.
        /// </summary>
        public void Abort(AbortRequest request)
        {
            using (this.LockOrder(request))
            using (LogExecutionTime())
            {
                this.RunTransactedCallContextWrapException(
                    ctx =>
                    {
                        this.AbortInternal(ctx, request);
                        this.RemoveOrderFromCaches(request);
                    },
                    Resources.AbortOperationFailed,
                    nameof(this.Abort));
            }
        }

        /// <summary>
        /// A null price from the cache path becomes 0 for the caller. GetComboProductPriceInternal
        /// itself returns 0 rather than null when no product qualifies, and that non-null 0 is
        /// cached like any other value.
        /// </summary>
        public decimal GetComboProductPrice(GetComboProductPriceRequest request)
        {
            return this.TryGetThroughCache(
                getComboProductPriceCache,
                request,
                this.GetComboProductPriceInternal,
                Resources.GetComboProductPriceOperationFailed,
                nameof(this.GetComboProductPrice)).GetValueOrDefault();
        }

        /// <summary>
        /// Neither cached nor order-locked; it uses the same CalculateComboPrice as
        /// CheckAndGetComboPrice but returns only the price.
        /// </summary>
        public decimal GetComboPrice(GetComboPriceRequest request)
        {
            using (this.LogExecutionTime())
            {
                return this.CallTransactedCallContextWrapException(
                    ctx => this.GetComboPriceInternal(ctx, request),
                    Resources.GetComboPriceOperationFailed,
                    nameof(this.GetComboPrice));
            }
        }

        /// <summary>
        /// Cached variant that returns the full price calculation as a DTO rather than just the
        /// number.
        /// </summary>
        public CalculateComboPriceResult CheckAndGetComboPrice(GetComboPriceRequest request)
        {
            return this.TryGetThroughCache(
                checkAndGetComboPriceCache,
                request,
                this.CheckAndGetComboPriceInternal,
                Resources.CheckAndGetComboPriceOperationFailed,
                nameof(this.CheckAndGetComboPrice));
        }

        /// <summary>
        /// Cached in getPaymentsCache; on a miss GetPaymentsInternal recalculates the available
        /// payment campaigns for the stored order.
        /// </summary>
        public CheckinResult GetPayments(GetPaymentsRequest request)
        {
            return this.TryGetThroughCache(
                getPaymentsCache,
                request,
                this.GetPaymentsInternal,
                Resources.GetPaymentsOperationFailed,
                nameof(this.GetPayments));
        }

        /// <summary>
        /// Same pattern as Pay; the order's cached results are dropped only after
        /// BindCertificateInternal succeeds.
        /// </summary>
        public void BindCertificate(BindCertificateRequest request)
        {
            using (this.LockOrder(request))
            using (LogExecutionTime())
            {
                this.RunTransactedCallContextWrapException(
                    ctx =>
                    {
                        BindCertificateInternal(ctx, request);
                        RemoveOrderFromCaches(request);
                    },
                    Resources.CertificateBindToOrderError,
                    nameof(this.BindCertificate));
            }
        }

        #endregion

        // Если результат в кэше, возвращаем его
        // Ждем завершения операции в других потоках, которые могли записать
        // результат в кэш.
        // Отправляем запрос
        internal TResponse TryGetThroughCache<TRequest, TResponse>(
            OperativeCache<TResponse> cache,
            TRequest request,
            Func<CallContext, TRequest, TResponse> internalFunc,
            [NotNull] string errorMessage,
            [NotNull] string methodName) where TRequest : IPosCachedRequest
        {
            // The stopwatch covers only the cache lookup and invalidation; its milliseconds go to
            // LogExecutionTime as addMs, so the logged time covers both phases.
            var execTimer = Stopwatch.StartNew();
            try
            {
                // ReSharper disable AssignNullToNotNullAttribute
                var cachedResult = cache[request];

                // A hit is any value different from default(TResponse). A null result is therefore
                // never served from the cache and is recomputed on every call. Hits are reported
                // to the metric service with the flag true.
                if (!Equals(cachedResult, default(TResponse)))
                {
                    Log.DebugFormat("Method {0} ({1}) was resolved from cache{2}.", methodName, request.RequestId, TerminalIdForLog);

                    execTimer.Stop();
                    this.execTimeMetricService.AddExecTimeMetric(methodName, execTimer.ElapsedMilliseconds, true);

                    return cachedResult;
                }

                // On a miss, an order-dependent request first drops every order-dependent cached
                // result for its order, including results of other operations, and then computes
                // under the order lock.
                if (request is IOrderDependentPosCacheRequest orderDependentPosCacheRequest)
                {
                    this.RemoveOrderFromCaches(orderDependentPosCacheRequest);

                    // Stopping here keeps the wait for the order lock out of the cache-phase time;
                    // the finally block stops it again, which changes nothing.
                    execTimer.Stop();
                    using (this.LockOrder(orderDependentPosCacheRequest))
                    using (this.LogExecutionTime(methodName, execTimer.ElapsedMilliseconds))
                    {
                        // The result is stored only after CallTransactedWrapException returns; if
                        // it throws, the cache keeps its previous state.
                        return cache[request] = this.CallTransactedWrapException(
                            session =>
                            {
                                // Each computation gets a fresh CallContext built from the session
                                // of its own transaction.
                                var callContext = CallContext.Create(session);
                                return internalFunc(callContext, request);
                            },
                            errorMessage,
                            methodName);
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns above, so the measured time
                // stays fixed before it is passed on.
                execTimer.Stop();
            }

            // Only requests that are not order dependent reach this point: they are computed
            // without an order lock and without invalidating other caches.
            using (this.LogExecutionTime(methodName, execTimer.ElapsedMilliseconds))
            {
                return cache[request] = this.CallTransactedWrapException(
                    session =>
                    {
                        var callContext = CallContext.Create(session);
                        return internalFunc(callContext, request);
                    },
                    errorMessage,
                    methodName);
            }

            // ReSharper enable AssignNullToNotNullAttribute
        }

        /// <summary>
        /// Сбросить кэши, зависящие от заказов
        /// </summary>
        private void RemoveOrderFromCaches(IOrderDependentPosCacheRequest request)
        {
            // Passes the request to Remove of each registered cache; the three combo caches are
            // not in the list and keep their entries.
            this.OrderDependentCaches.ForEach(c => c.Remove(request));
        }

        #region RequestHandlers

        /// <summary>
        /// Runs the loyalty calculation twice on the same request object. The first
        /// UpdateOrderInternal run creates or updates the order and yields discounts per item,
        /// which are written into each item's SumAfterAllDiscounts. The second run then updates
        /// that order with the new sums and produces the returned result.
        /// </summary>
        private CheckinResult CheckinInternal(CallContext ctx, CheckinRequest request)
        {
            if (ctx == null)
                throw new ArgumentNullException(nameof(ctx));
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            LogExtensions.DebugFormat(
                Log,
                "Checkin for order {0} ({1}), authData {2} (searchScope {3}), applicableMarketingCampaignIds {4}, {5}{6}",
                request.Order.Number,
                request.Order.Id,
                request.AuthData.Credential,
                request.AuthData.SearchScope,
                string.Join(" ", request.ApplicableMarketingCampaignIds),
                request.DiscountsMode,
                TerminalIdForLog);

            //Для каждого айтема Id устанавливается равным случайному
            //для правильного подсчета LoyaltyResult
            request.Order.Items.Foreach(i => i.Id = Guid.NewGuid());

            // The guest is authorized once, and the result is reused for both runs.
            var authorizedGuest = AuthorizeGuest(ctx, request.AuthData);

            // ChequeGenerationMode.None is passed, so a check-in result never carries a cheque
            // footer.
            var requestCopy = new UpdateOrderRequest(request.Order, request.Delivery, request.ApplicableMarketingCampaignIds, null, null, ChequeGenerationMode.None, request.DiscountsMode, false);

            //Применение скидок и проставление их сумм в заказе
            foreach (var pair in UpdateOrderInternal(ctx, requestCopy, authorizedGuest).LoyaltyResult.ProgramResults
                .SelectMany(r => r.Discounts).GroupBy(i => i.OrderItemId))
            {
                // Example: an item with Sum 500 and discounts of 50 and 20 gets
                // SumAfterAllDiscounts 430. Single throws if a discount names an item id that is
                // not in the order, and items without discounts keep the value they arrived with.
                var orderItem = request.Order.Items.Single(i => i.Id == pair.Key);
                orderItem.SumAfterAllDiscounts = orderItem.Sum - pair.Sum(i => i.DiscountSum);
            }

            return UpdateOrderInternal(ctx, requestCopy, authorizedGuest);
        }

        /// <summary>
        /// Binds the authorized guest to an existing order; a missing order raises
        /// BusinessProcessException with OrderNotFound. AssertChangeGuest runs before anything is
        /// written, so a forbidden guest change leaves the order untouched.
        /// </summary>
        internal AuthorizeResult AuthorizeInternal(CallContext ctx, AuthorizeRequest request)
        {
            Log.Debug($"Authorize for order {request.OrderId}, authData {request.AuthData.Credential} (searchScope {request.AuthData.SearchScope}){TerminalIdForLog}");

            var authorizedGuest = AuthorizeGuest(ctx, request.AuthData);

            var order = Domain.Repositories.Order.TryGetById(request.OrderId);

            if (order == null)
            {
                throw new BusinessProcessException($"Order with id {request.OrderId} not found", Resources.OrderNotFound);
            }

            AssertChangeGuest(ctx.Session, request.IsMobile, order, authorizedGuest.Guest);

            order.UpdateGuest(authorizedGuest);
            Domain.Repositories.Order.Update(order);
            // Stores int.MinValue as the order hash, so the next IgnoreDiscounts comparison does
            // not match the hash seen before the guest changed.
            ResetHashCode(ctx.Session, request.OrderId);

            Log.Debug($"Authorize result for order {order.Number} ({request.OrderId}): {authorizedGuest}");

            // The referrer is loaded only when the guest has a ReferrerId, and is passed to ToDto.
            // Without a guest, the result holds a null guest together with the card track and
            // number.
            var referrer = authorizedGuest.Guest?.ReferrerId.HasValue == true ?
                Domain.Repositories.Guest.GetById(ctx.Session, authorizedGuest.Guest.ReferrerId.Value) :
                null;

            return new AuthorizeResult(authorizedGuest.Guest?.ToDto(referrer), authorizedGuest.CardTrack, authorizedGuest.CardNumber);
        }

        // Сбрасывает привязку гостя в заказе
        private void UnbindGuestFromOrderInternal(CallContext ctx, UnbindGuestFromOrderRequest request)
        {
            Log.Debug($"Unbind guest from order {request.OrderId}{TerminalIdForLog}");

            var order = Domain.Repositories.Order.GetById(request.OrderId);

            // An order with no guest is a no-op logged at info level, not an error; a closed order
            // throws, so only open orders can lose their guest.
            if (!order.GuestId.HasValue)
            {
                LogExtensions.InfoFormat(
                    Log,
                    "Can not unbind guest from order {0}. Order does not contain guest",
                    request.OrderId);
                return;
            }

            if (Domain.Repositories.Transaction.IsOrderClosed(ctx.Session, request.OrderId))
            {
                throw new InvalidOperationException("Can not unbind guest from closed order.");
            }

            // Guest id, credential and auth type are cleared together, so no part of the previous
            // authorization stays on the order.
            order.GuestId = null;
            order.AuthCredential = null;
            order.AuthType = AuthType.None;
            Domain.Repositories.Order.Update(order);

            // Удаление незакрытых транзакций (закрытые транзакции на данном этапе
            // не могут присутствовать в заказе, так как закрытие не может быть
            // позже проведения авторизации (отвязка гостя))
            Domain.Repositories.Transaction.ClearUnconfirmedTransactions(ctx.Session, request.OrderId, true);

            // Invalidates the stored hash so the next update recalculates loyalty without the
            // guest.
            ResetHashCode(ctx.Session, request.OrderId);
        }

        /// <summary>
        /// Entry point for UpdateOrder. It logs the activation map when present and otherwise the
        /// plain list, matching the choice the private overload makes, then delegates with no
        /// authorized guest.
        /// </summary>
        internal CheckinResult UpdateOrderInternal(CallContext ctx, UpdateOrderRequest request)
        {
            if (ctx == null)
                throw new ArgumentNullException(nameof(ctx));
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            LogExtensions.DebugFormat(
                Log,
                "Update for order {0} ({1}), coupons {2}, activated manual conditions {3}, {4}{5}",
                request.Order.Number,
                request.Order.Id,
                request.Coupons != null ? string.Join(", ", request.Coupons) : string.Empty,
                request.ManualConditionsActivationInfo != null
                    ? string.Join(", ", request.ManualConditionsActivationInfo)
                    : request.ActivatedManualConditions.AsString(),
                request.DiscountsMode,
                TerminalIdForLog);

            return UpdateOrderInternal(ctx, request, null);
        }

        /// <summary>
        /// Shared core of check-in and update. It decides whether fixed card discounts freeze the
        /// calculation, creates or updates the order (which also gives the builder its order and
        /// final DiscountsMode), and applies coupon and manual-condition changes. It then saves the
        /// order once if anything changed, runs the loyalty engine and processes the resulting
        /// operations according to DiscountsMode.
        /// </summary>
        private CheckinResult UpdateOrderInternal(CallContext ctx, UpdateOrderRequest request,
            AuthGuestResult authorizedGuest)
        {
            // DiscountsMode.None is only the starting value; CreateOrUpdateOrder sets the
            // builder's real mode through SetIgnoreDiscountsMode before Get is called.
            var contextBuilder = new LoyaltyEngineContextBuilder(
                ctx.Session,
                offlineStatusChecker,
                request.ChequeGenerationMode,
                request.PaymentMarketingCampaigns,
                DiscountsMode.None,
                request.ActivatedManualConditions.ToHashSet(),
                loyaltyEnginePrintService,
                posMonitoringService,
                isLoyaltyTraceEnabled);

            bool needUpdateOrder;
			// Evaluated before the order is touched; as a side effect it may save or change the
			// OrderHash row for this order.
			var ignoreDiscounts = this.IgnoreDiscounts(
				session: ctx.Session,
				order: request.Order,
				orderHasIikoCardDiscounts: request.HasIikoCardDiscounts);
            var order = CreateOrUpdateOrder(
				builder: contextBuilder,
                session: ctx.Session,
                orderDto: request.Order,
                deliveryDto: request.Delivery,
                authGuestResult: authorizedGuest,
                isMobile: false,
				requestDiscountsMode: request.DiscountsMode,
				needUpdateOrder: out needUpdateOrder,
				ignoreDiscounts: ignoreDiscounts);

            // Each step ORs into needUpdateOrder, so one Update call covers all changes. A newly
            // added order starts from false, because Add has already stored it.
            needUpdateOrder |= CreateOrUpdateCouponBindings(ctx.Session, order, request.Coupons);

            // A full list replaces the order's set only when no activation map is sent. Otherwise
            // the map is applied as a delta, where a null map changes nothing, and the resulting
            // set is copied back into the request and into the builder, which was created from the
            // request's original list.
            if (request.ManualConditionsActivationInfo == null && request.ActivatedManualConditions != null)
            {
                needUpdateOrder |= SetActivatedManualConditions(order, request.ActivatedManualConditions);
            }
            else
            {
                needUpdateOrder |= CreateOrUpdateManualConditionsActivationInfo(order, request.ManualConditionsActivationInfo);
                request.ActivatedManualConditions = order.ActivatedManualConditions.ToArray();
                contextBuilder.ActivatedManualConditions.Set(request.ActivatedManualConditions);
            }

            if (needUpdateOrder)
            {
                Domain.Repositories.Order.Update(order);
            }

            // The engine context is built only now, after the order and its manual conditions are
            // final.
            var loyaltyEngineContext = contextBuilder.Get();
            var loyaltyResult = loyaltyService.GetLoyaltyResult(loyaltyEngineContext);

            var orderOperationProcessor = GetDiscountOperationProcessor(ctx, loyaltyEngineContext);
            // When neither Update nor ProcessUnconfirmed is set there is no processor, and the
            // engine's operations are not applied to the order.
            orderOperationProcessor?.ProcessOperations(order, loyaltyResult.Operations, false);

            // A footer is produced only when cheques were requested and the engine returned
            // printable XML; it starts with a line break.
            var chequeFooter = request.ChequeGenerationMode != ChequeGenerationMode.None && !loyaltyResult.PrintableCommentXml.IsNullOrWhiteSpace()
                                   ? Environment.NewLine + loyaltyResult.PrintableCommentXml
                                   : null;

            var guestDto = loyaltyEngineContext.Guest?.ToDto();
            var applicableMarketingCampaignInfo = GetApplicableMarketingCampaignInfos(loyaltyResult);
            // GetUsedComboCategories runs before ToDto and sets to null any category in the
            // result's combo operations that is deleted or unknown.
            return new CheckinResult
                       {
                           UserData = guestDto,
                           LoyaltyResult = loyaltyResult.ToDto(this.GetUsedComboCategories(ctx.Session, loyaltyResult)),
                           ApplicableMarketingCampaignInfos = applicableMarketingCampaignInfo,
                           ChequeFooter = chequeFooter
                       };
        }

		/// <summary>
		/// With auto-pick disabled it returns an empty, non-optimal result without loading the
		/// order. Otherwise the engine reports which condition/action bindings are satisfied, every
		/// combo action they yield is collected, and BestOrderCombosPicker chooses combos over the
		/// order items not yet in a combo. The answer is split by marketing campaign, each getting
		/// its own specifications and the picked combos that came from its actions.
		/// </summary>
		private OptimalCombosResult PickOptimalCombosInternal(CallContext ctx, GetOptimalCombosRequest request)
		{
			if (!PosSettingsManager.ComboAutoPickEnabled)
			{
				return new OptimalCombosResult(Array.Empty<OptimalProgramCombosResult>(), false);
			}

			var order = Domain.Repositories.Order.GetById(request.OrderId);
			var contextBuilder = new LoyaltyEngineContextBuilder(
                ctx.Session,
                offlineStatusChecker,
                request.ChequeGenerationMode,
                request.PaymentMarketingCampaigns,
                DiscountsMode.None,
                request.ActivatedManualConditions.ToHashSet(),
                loyaltyEnginePrintService,
                posMonitoringService,
                isLoyaltyTraceEnabled)
            {
                Order = order 
            };
            var context = contextBuilder.Get();
            var engineResult = LoyaltyEngine.CheckActionsConditionsBindings(context);

            var checkedConditionAndActionBindings = engineResult.SatisfiedBindings.Values;
            // Bindings are grouped by campaign id; each dictionary value is the whole group.
            var bindings = checkedConditionAndActionBindings.GroupBy(x => x.CampaignInfo.Id).ToDictionary(x => x.Key);

            // For each campaign, the set of ids of its combo actions, used below to filter both
            // the specifications and the picked combos.
            var actionsIdsByPrograms = bindings.ToDictionary(x => x.Key,
                x => new HashSet<Guid>(x.Value.SelectMany(binding => binding.Actions.OfType<ComboAction>().Select(y => y.Id))));

            var allCombos = checkedConditionAndActionBindings.SelectMany(x => x.Actions).OfType<ComboAction>().ToList();
            // Items already inside a combo are left out, and items are reduced to their distinct
            // source items, so the picker sees each source item once.
            var orderItems = context.OrderItems.Where(x => x.ComboInformation == null).GroupBy(x => x.SourceItem).Select(x => x.Key).ToList();
            // Without a timeout the picker gets null. Ticks are 100-nanosecond units, so
            // 10,000,000 ticks is one second.
            TimeSpan? combosPickTimeout = request.TimeoutTicks.HasValue
                                              ? TimeSpan.FromTicks((long)request.TimeoutTicks)
                                              : default(TimeSpan?);
            var comboPickResult = BestOrderCombosPicker.PickBestCombos(allCombos, orderItems, context.Organization.MinimumDenomination, combosPickTimeout);
            // A pick that is not optimal is still returned; only a warning listing the offered
            // items is logged, and IsOptimal travels in the result.
            if (!comboPickResult.IsOptimal)
            {
                var message = JsonConvert.SerializeObject(new
                {
                    Pattern = @"Could not pick optimal combos due to timeout.",
                    CheckRequest = orderItems
                });
                Log.Warn(message);
            }

            return new OptimalCombosResult(
                bindings.Select(binding => new OptimalProgramCombosResult
                {
                    ProgramId = binding.Key,
                    Combos = GetCampaignSpecifications(actionsIdsByPrograms[binding.Key], allCombos),
                    OptimalCombosCombination = GetComboCombinations(actionsIdsByPrograms[binding.Key], comboPickResult.CombosPicked)
                }).ToArray(),
                comboPickResult.IsOptimal);
		}

        /// <summary>
        /// Specifications of those collected combo actions that belong to the given campaign.
        /// </summary>
        private ComboSpecification[] GetCampaignSpecifications(HashSet<Guid> campaignActionIds,
            List<ComboAction> combos)
        {
            return combos.Where(x => campaignActionIds.Contains(x.Id)).Select(ConvertActionToSpecification).ToArray();
        }

        /// <summary>
        /// Picked combos whose ActionId belongs to the campaign.
        /// </summary>
        private AvailableCombo[] GetComboCombinations(HashSet<Guid> campaignActionIds,
            List<AssembledCombo> pickedCombos)
        {
            return pickedCombos.Where(x => campaignActionIds.Contains(x.ActionId)).Select(ConvertAssembledToAvailable).ToArray();
        }

        /// <summary>
        /// Each group key is mapped to the id of the order item unit placed in that group.
        /// </summary>
        private static AvailableCombo ConvertAssembledToAvailable(AssembledCombo assembledCombo)
        {
            return new AvailableCombo
            {
                SpecificationId = assembledCombo.ActionId,
                OrderItemIds = assembledCombo.Groups.ToDictionary(x => x.Key, x => (Guid?)x.Value.Unit.Id)
            };
        }

        /// <summary>
        /// SourceActionId is the action id that later combo price requests use to find this action
        /// again through GetComboAction.
        /// </summary>
        private static ComboSpecification ConvertActionToSpecification(ComboAction comboAction)
        {
            return new ComboSpecification
                       {
                           CategoryId = comboAction.CategoryId,
                           Groups = comboAction.ComboSettings.Groups.Select(LoyaltyResultConverter.ToDto).ToArray(),
                           Name = comboAction.Name,
                           PriceModification = comboAction.ComboSettings.PriceModificationQuantity,
                           PriceModificationType = comboAction.ComboSettings.PriceModificationType.ToDto(),
                           SourceActionId = comboAction.Id
                       };
        }

        #endregion

        /// <summary>
        /// Update takes precedence when both flags are set and yields an
        /// UnconfirmedDiscountOperationProcessor bound to the context's guest. ProcessUnconfirmed
        /// alone yields a ClearUnconfirmedDiscountOperationProcessor, and with neither flag the
        /// result is null.
        /// </summary>
        private static IDiscountOperationProcessor GetDiscountOperationProcessor(CallContext ctx,
            LoyaltyEngineContext engineContext)
        {
            if (engineContext.DiscountsMode.HasFlag(DiscountsMode.Update))
            {
                return new UnconfirmedDiscountOperationProcessor(ctx.Session, engineContext.Guest);
            }

            if (engineContext.DiscountsMode.HasFlag(DiscountsMode.ProcessUnconfirmed))
            {
                return new ClearUnconfirmedDiscountOperationProcessor(ctx.Session);
            }

            return null;
        }

        /// <summary>
        /// Calculates loyalty for an existing order with discounts ignored, to list the payment
        /// campaigns that apply. Unlike UpdateOrderInternal it makes no change to the order itself,
        /// runs no operation processor and builds no cheque footer.
        /// </summary>
        internal CheckinResult GetPaymentsInternal(CallContext ctx, GetPaymentsRequest request)
        {
            if (ctx == null)
                throw new ArgumentNullException(nameof(ctx));
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var order = Domain.Repositories.Order.GetById(request.OrderId);
            LogExtensions.DebugFormat(
                Log,
                "GetPayments for order {0} ({1}), applicable campaigns {2}{3}",
                order.Number,
                request.OrderId,
                request.PaymentMarketingCampaigns.AsString(),
                TerminalIdForLog);

            // When the request names no campaigns, every active marketing campaign is offered.
            var paymentMarketingCampaigns = request.PaymentMarketingCampaigns ?? Domain.Repositories.MarketingCampaign.GetAll(ctx.Session).Where(
                x => x.IsActive).Select(x => x.Id).ToArray();

            var contextBuilder = new LoyaltyEngineContextBuilder(
                ctx.Session,
                offlineStatusChecker,
                ChequeGenerationMode.None,
				paymentMarketingCampaigns,
                DiscountsMode.IgnoreDiscounts,
                order.ActivatedManualConditions,
                loyaltyEnginePrintService,
                posMonitoringService,
                isLoyaltyTraceEnabled)
            {
                Order = order
            };

            var loyaltyEngineContext = contextBuilder.Get();

            var loyaltyResult = loyaltyService.GetLoyaltyResult(loyaltyEngineContext);
            var applicableMarketingCampaignInfos = GetApplicableMarketingCampaignInfos(loyaltyResult);
            var guestDto = loyaltyEngineContext.Guest?.ToDto();

            return new CheckinResult
                       {
                           UserData = guestDto,
                           LoyaltyResult = loyaltyResult.ToDto(this.GetUsedComboCategories(ctx.Session, loyaltyResult)),
                           ApplicableMarketingCampaignInfos = applicableMarketingCampaignInfos
                       };
        }

        /// <summary>
        /// Adds the order from the DTO when its id is unknown, otherwise updates the stored one; in
        /// both cases it sets builder.Order and the builder's discount mode. needUpdateOrder tells
        /// the caller whether an Update is still needed: false for a new order, true for an
        /// existing one.
        /// </summary>
        private static Order CreateOrUpdateOrder(LoyaltyEngineContextBuilder builder, ISession session, Contracts.Data.Order orderDto,
            Contracts.Data.Deliveries.Delivery deliveryDto, AuthGuestResult authGuestResult, bool isMobile, Contracts.Data.DiscountsMode requestDiscountsMode,
			out bool needUpdateOrder,
			bool ignoreDiscounts)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            if (orderDto == null)
                throw new ArgumentNullException(nameof(orderDto));

            LogExtensions.DebugFormat(
                Log,
                "Order contains: [{0}]. Delivery: [{1}]. Total sum: {2}, with discount: {3}",
                orderDto.Items.ToJson(),
                deliveryDto.ToJsonOrNull(),
                orderDto.Sum,
                orderDto.SumAfterDiscount);

            // A null deliveryDto leaves the order without a delivery.
            var deliveryBo = deliveryDto?.ToBo();

            var order = Domain.Repositories.Order.TryGetById(orderDto.Id);

            if (order == null)
            {
                var orderBo = orderDto.ToBo(deliveryBo, authGuestResult);

                builder.Order = orderBo;
                needUpdateOrder = false; // Заказ только что создан. В этом случае обновлять его не нужно.

				SetIgnoreDiscountsMode(
							builder: builder,
							requestDiscountsMode: requestDiscountsMode,
							ignoreDiscounts: ignoreDiscounts,
							existingOrder: orderBo);

                return Domain.Repositories.Order.Add(orderBo);
            }

			// The discount mode is derived from the stored order before UpdateFromDto applies the
			// incoming DTO.
			SetIgnoreDiscountsMode(
				builder: builder,
				requestDiscountsMode: requestDiscountsMode,
				ignoreDiscounts: ignoreDiscounts,
				existingOrder: order);

			// A delivery cannot be added or removed after the order exists: a stored order with a
			// delivery must receive one, and one without must not. Example: a stored delivery with
			// a null deliveryDto throws.
			if ((order.Delivery != null) != (deliveryBo != null))
            {
                throw new InvalidOperationException(
                    $"Can't update delivery binding for order {order.Id};" +
                    $"binded delivery {order.Delivery?.Id.ToString() ?? "null"}" +
                    $",new delivery {deliveryBo?.Id.ToString() ?? "null"}.");
            }

            // Guest-change rules are checked before any field of the order is overwritten.
            AssertChangeGuest(session, isMobile, order, authGuestResult?.Guest);

            // MayBe runs the update only when the order has a delivery, and the check above
            // ensures deliveryBo is then not null.
            order.Delivery.MayBe(delivery => delivery.Update(deliveryBo));
            order.UpdateFromDto(orderDto, authGuestResult, requestDiscountsMode);
            builder.Order = order;
            needUpdateOrder = true;
            return order;
        }

		/// <summary>
		/// A true ignoreDiscounts wins and forces IgnoreDiscounts; otherwise DiscountsModeHelper
		/// chooses from the order and the requested mode.
		/// </summary>
		private static void SetIgnoreDiscountsMode(LoyaltyEngineContextBuilder builder, Contracts.Data.DiscountsMode requestDiscountsMode, bool ignoreDiscounts, Order existingOrder)
		{
			if (ignoreDiscounts)
			{
				builder.DiscountsMode = DiscountsMode.IgnoreDiscounts;
				return;
			}

			DiscountsModeHelper.SetBuilderDiscountsMode(order: existingOrder, requestDiscountsMode: requestDiscountsMode, builder: builder);
		}

        /// <summary>
        /// With a null guest nothing is checked, and binding a guest to an order that has none is
        /// allowed. Replacing a bound guest with a different one throws if the previous guest has
        /// pay-from-balance transactions for this order that were not reset. It also throws
        /// whenever the change comes from the mobile application.
        /// </summary>
        private static void AssertChangeGuest(ISession session, bool isMobile, Order existingOrder,
            Domain.BO.Guest guest)
        {
            if (guest != null && (!existingOrder.GuestId.HasValue || existingOrder.GuestId != guest.Id))
            {
                if (existingOrder.GuestId.HasValue)
                {
                    var existingGuest = Domain.Repositories.Guest.GetById(session, existingOrder.GuestId.Value);
                    if (
                        existingOrder.GuestId.HasValue &&
                        Domain.Repositories.Transaction.GetNotResetPayFromBalanceTransactions(session, existingGuest, certificateId: null, orderId: existingOrder.Id).Any())
                    {
                        throw new InvalidOperationException(
                            $"Can't update order's guest binding for payed order {existingOrder.Id}.");
                    }
                }
            }

            if (existingOrder.GuestId.HasValue && guest != null && existingOrder.GuestId != guest.Id && isMobile)
            {
                throw new InvalidOperationException(
                    $"Can't update order's guest binding using mobile application. Order {existingOrder.Id}, already binded guest {existingOrder.GuestId}, new guest {guest}.");
            }
        }

        /// <summary>
        /// The wallet operations from the loyalty service come first. An entry of type Certificate
        /// with empty ids, an empty name, a default PaymentLimit and Order 0 is always appended, so
        /// the array always has at least one element.
        /// </summary>
        private ApplicableMarketingCampaignInfo[] GetApplicableMarketingCampaignInfos(LoyaltyProgramEngine.LoyaltyResult loyaltyResult)
        {
            var infos = new List<ApplicableMarketingCampaignInfo>();
            infos.AddRange(loyaltyService.GetWalletOperations(loyaltyResult, 1));
            infos.Add(new ApplicableMarketingCampaignInfo
                          {
                              MarketingCampaignId = Guid.Empty,
                              Order = 0,
                              WalletId = Guid.Empty,
                              ProgramName = string.Empty,
                              ProgramType = Contracts.Data.ProgramType.Certificate,
                              PaymentLimit = new PaymentLimit(),
                              NeedVerifyGuest = false
                          });
            return infos.ToArray();
        }

        // Если передается параметр coupon в UpdateOrder, то нужно считать, что id купона пришел в order.CouponId.
        private static bool CreateOrUpdateCouponBindings(ISession session, Order order, [CanBeNull] string[] coupons)
        {
            // Returns whether order.CouponId changed. No coupons means no change, and more than
            // one throws, since an order holds a single coupon id.
            if (coupons == null || coupons.Length == 0)
            {
                return false;
            }

            if (coupons.Length > 1)
            {
                throw new InvalidOperationException("Only one coupon is supported");
            }

            var couponNumber = coupons[0];

            var coupon = Domain.Repositories.Coupon.TryGetByNumber(session, couponNumber);
            if (coupon == null)
            {
                throw new JalneLioException("Coupon is not found by number " + couponNumber, Resources.CouponNotFound,
                    (JalneLioFaultReason)ApplicationErrorFaultReason.CannotParseArgument);
            }
            if (coupon.IsDeleted)
            {
                throw new JalneLioException("Coupon is deleted " + couponNumber, Resources.CouponIsDeleted,
                    (JalneLioFaultReason)ApplicationErrorFaultReason.CannotParseArgument);
            }

            // An activated coupon is accepted only for the order it is already bound to (no
            // change) or for a closed order (skipped with an info log); any other case throws.
            // WhenActivated is set by CouponActivation on close and cleared by CouponDeactivation
            // on refund.
            if (coupon.WhenActivated != null)
            {
                if (order.CouponId != null && order.CouponId == coupon.Id)
                {
                    return false;
                }

                if (Domain.Repositories.Transaction.IsOrderClosed(session, order.Id))
                {
                    Log.Info("Coupon activation was skipped for closed order");
                    return false;
                }

                throw new JalneLioException("Coupon was activated " + couponNumber,
                    Resources.CouponWasAlreadyActivated, (JalneLioFaultReason)ApplicationErrorFaultReason.CouponAlreadyActivated);
            }

            // A non-reusable coupon already used by another order is rejected; reusable coupons
            // skip this query.
            if (coupon.Reusable == false && Domain.Repositories.Order.IsCouponUsedExceptOfSpecificOrder(coupon.Id, order.Id))
            {
                throw new JalneLioException("Coupon is used in another order", Resources.CouponIsUsedInAnotherOrder,
                    (JalneLioFaultReason)ApplicationErrorFaultReason.CouponUseError);
            }

            if (order.CouponId == null || order.CouponId != coupon.Id)
            {
                order.CouponId = coupon.Id;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the certificate twice. The first check covers only existence and state, so a bad
        /// number fails before the program lookup. The second adds the order's guest and whether
        /// the certificate has unsent transaction sums, which rejects certificates of another guest
        /// and series certificates already in use. The binding is replaced only when it differs,
        /// but the order is updated either way.
        /// </summary>
        private static void BindCertificateInternal(CallContext context, BindCertificateRequest request)
        {
            if (request.CertificateNumber.IsNullOrEmpty())
            {
                throw new InvalidOperationException("CertificateNumber must be not empty.");
            }

            Log.Debug(
                $"Bind certificate for order {request.OrderId}, certificate {request.CertificateNumber}{TerminalIdForLog}");

            var order = Domain.Repositories.Order.GetById(request.OrderId);

            var certificate = Domain.Repositories.Certificate.TryGetByNumber(context.Session, request.CertificateNumber);
            CheckCertificateCanBeUsed(certificate, number: request.CertificateNumber);
            if (!Domain.Repositories.Wallet.TryGetActiveByProgramType(context.Session, Domain.BO.ProgramType.Certificate)
                .Any())
            {
                throw new JalneLioException("Certificate program or its wallet not found.",
                    Resources.CertificateProgramNotFound);
            }

            Domain.BO.Guest guest = null;
            if (order.GuestId != null)
            {
                guest = Domain.Repositories.Guest.GetById(context.Session, order.GuestId.Value);
            }

            var notSentSum = Domain.Repositories.Transaction.GetNotSentCertificateTransactionsSum(
                context.Session,
                certificate);
            // Any non-zero unsent sum counts, whether positive or negative; only series
            // certificates are rejected for it.
            CheckCertificateCanBeUsed(certificate, guest, null, hasNotSentSum: notSentSum != decimal.Zero);

            if (order.CertificateId != certificate.Id)
            {
                Log.Debug(
                    $"Change certificete binding in order {order.Id}. Old certificate: {order.CertificateId}, new certificate: {certificate}.");
                order.CertificateId = certificate.Id;
            }

            Domain.Repositories.Order.Update(order);
        }

        /// <summary>
        /// Replaces the order's set and reports whether anything changed. Set equality ignores
        /// order, so the list [A, B] against stored {B, A} counts as no change.
        /// </summary>
        private static bool SetActivatedManualConditions(Order order, Guid[] activatedManualConditions)
        {
            if (order.ActivatedManualConditions.SetEquals(activatedManualConditions))
            {
                return false;
            }

            order.ActivatedManualConditions.Set(activatedManualConditions);

            return true;
        }

        /// <summary>
        /// Example: stored {B} with the map {A: true, B: false} adds A and removes B, giving {A}
        /// and true. A map that only repeats the current state returns false.
        /// </summary>
        private static bool CreateOrUpdateManualConditionsActivationInfo(Order order, IDictionary<Guid, bool> manualConditionsActivationInfo)
        {
            if (manualConditionsActivationInfo == null)
            {
                return false;
            }

            var modified = false;
            foreach (var pair in manualConditionsActivationInfo)
            {
                if (pair.Value)
                {
                    modified |= order.ActivatedManualConditions.Add(pair.Key);
                }
                else
                {
                    modified |= order.ActivatedManualConditions.Remove(pair.Key);
                }
            }

            return modified;
        }

        /// <summary>
        /// Refuses an order that is already closed. Payment from balances happens only when a guest
        /// or certificate is bound; for other orders the call succeeds without doing anything, and
        /// the result is always true.
        /// </summary>
        internal bool PayInternal(CallContext ctx, PayRequest request)
        {
            if (ctx == null)
                throw new ArgumentNullException(nameof(ctx));
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            Log.DebugFormat(
                "Pay for order {0}{1}, payments {2}.",
                request.OrderId,
                TerminalIdForLog,
                string.Join(",", request.Payments.Select(p => $"{p}")));

            if (Domain.Repositories.Transaction.IsOrderClosed(ctx.Session, request.OrderId))
            {
                throw new InvalidOperationException(
                    $"There is an attempt to process Pay operation on order {request.OrderId} which is already processed.");
            }

            var order = Domain.Repositories.Order.GetById(request.OrderId);

            if (order.GuestId != null || order.CertificateId != null)
            {
                loyaltyService.PayFromBalances(ctx.Session, request, order, offlineStatusChecker, posMonitoringService);
            }

            return true;
        }

        /// <summary>
        /// Applies the incoming DTO to the order, commits the loyalty result, activates a bound
        /// coupon, re-checks the certificate against payments already made and records a
        /// CloseOrderTransaction with the current time. The builder starts in Update mode with no
        /// campaigns and no manual conditions; CreateOrUpdateOrder may replace the mode, and the
        /// order's stored manual conditions are copied in before the context is built.
        /// </summary>
        internal CloseResult CloseInternal(CallContext ctx, CloseRequest request)
        {
            if (ctx == null)
                throw new ArgumentNullException(nameof(ctx));
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            LogExtensions.DebugFormat(
                Log,
                "Close for order {0} ({1}){2}",
                request.Order.Number,
                request.Order.Id,
                TerminalIdForLog);

            // Такой реквест может прийти только при лупинге Refund-а,
            // Который сбрасывает результаты, но если Close придет после Reset-а,
            // Пересчет провести будет не возможно.
            if (Domain.Repositories.Transaction.IsOrderClosed(ctx.Session, request.Order.Id))
            {
                throw new InvalidOperationException(
                    $"There is an attempt to process Close operation on order {request.Order.Id} which is already processed.");
            }

            var contextBuilder = new LoyaltyEngineContextBuilder(
                ctx.Session,
                offlineStatusChecker,
                ChequeGenerationMode.None,
                new Guid[] { },
                DiscountsMode.Update,
                new HashSet<Guid>(),
                loyaltyEnginePrintService,
                posMonitoringService,
                isLoyaltyTraceEnabled);

            var updatedOrder = CreateOrUpdateOrder(contextBuilder, ctx.Session, request.Order, request.Delivery, null, false,
				Contracts.Data.DiscountsMode.None,
				out var isOrderUpdated,
				false);

            // Saved unconditionally, whether the order was just added or updated.
            Domain.Repositories.Order.Update(updatedOrder);

            contextBuilder.ActivatedManualConditions.Set(updatedOrder.ActivatedManualConditions);

            // The context is built only here, after the manual conditions have been set on the
            // builder.
            var loyaltyResult = loyaltyService.CommitLoyaltyResult(ctx, updatedOrder, contextBuilder.Get());

            CouponActivation(ctx.Session, updatedOrder);
            // Throws for a certificate that can no longer be used or whose balance is below the
            // payments already taken, before the close transaction is added.
            CheckCertificateConditions(ctx.Session, updatedOrder);

            var guest = updatedOrder.GuestId.HasValue ?
                Domain.Repositories.Guest.GetById(ctx.Session, updatedOrder.GuestId.Value) :
                null;
            // ResetImpl checks for this transaction type to tell closed orders apart.
            Domain.Repositories.Transaction.Add(
                ctx.Session,
                new CloseOrderTransaction(updatedOrder, guest, SystemTime.NowOffset));

            return new CloseResult
                       {
                           LoyaltyResult = loyaltyResult.ToDtoNullSafe(this.GetUsedComboCategories(ctx.Session, loyaltyResult)),
                           ChequeFooter = string.Empty
                       };
        }

        /// <summary>
        /// Records an activation transaction for the bound coupon. Only a non-reusable coupon gets
        /// WhenActivated stamped, which later makes CreateOrUpdateCouponBindings reject it for
        /// other orders; a reusable coupon is saved with WhenActivated unchanged.
        /// </summary>
        private static void CouponActivation(ISession session, Order order)
        {
            if (!order.CouponId.HasValue)
            {
                return;
            }

            var coupon = Domain.Repositories.Coupon.GetById(session, order.CouponId.Value);
            var guest = order.GuestId != null ? Domain.Repositories.Guest.GetById(session, order.GuestId.Value) : null;
            var transaction = new CouponActivationTransaction(coupon, order.Id, guest, DateTime.Now);

            Domain.Repositories.Transaction.Add(session, transaction);

            if (coupon.Reusable == false)
            {
                coupon.WhenActivated = DateTime.Now;
            }

            Domain.Repositories.Coupon.Update(session, coupon);
        }

        /// <summary>
        /// Reverse of CouponActivation, used by refunds: it records a deactivation transaction and
        /// clears WhenActivated whatever the coupon's reusability.
        /// </summary>
        private static void CouponDeactivation(ISession session, Order order)
        {
            if (order.CouponId == null)
            {
                return;
            }

            var coupon = Domain.Repositories.Coupon.GetById(session, order.CouponId.Value);
            var guest = order.GuestId != null ? Domain.Repositories.Guest.GetById(session, order.GuestId.Value) : null;

            var transaction = new CouponDeactivationTransaction(coupon, order.Id, guest, DateTime.Now);

            Domain.Repositories.Transaction.Add(session, transaction);

            coupon.WhenActivated = null;

            Domain.Repositories.Coupon.Update(session, coupon);
        }

        /// <summary>
        /// Проводит проверку условий сертификата, подходит он для проведения заказа или нет.
        /// Генерирует одно содержательное исключение, если сертификат не подходит.
        /// Необходимо, так как коллекция сертификатов не полиморфируется
        /// (необходимо централизированно проверять все типы сертификатов).
        /// </summary>
        private static void CheckCertificateConditions(ISession session, Order order)
        {
            var certificate = order.CertificateId != null ?
                Domain.Repositories.Certificate.GetById(session, order.CertificateId.Value) :
                null;

            if (certificate == null)
            {
                return;
            }

            // Уже перешедшие проведения с кошельков сертификатов платежи
            // приходят в расчет скидок, когда они уже перешли на сервер
            var sumAfterPayments = Domain.Repositories.Transaction.GetPayFromWalletTransactionsSumOrCount(
                session,
                order.Id,
                Domain.BO.ProgramType.Certificate);

            var guest = order.GuestId != null
                            ? Domain.Repositories.Guest.GetById(session, order.GuestId.Value)
                            : null;

            // The summed payments are negated before being used as the required sum: if the query
            // yields -300, paymentSum is 300, and a balance of 250 throws.
            CheckCertificateCanBeUsed(certificate, guest, -sumAfterPayments);
        }

        /// <summary>
        /// Throws on the first failed check. The order is: missing; then, only when CanBeUsed is
        /// false, deleted, blocked, expired, not activated or a balance of zero or less; then guest
        /// ownership, required sum and series reuse. If CanBeUsed is false but none of the listed
        /// states match, that block throws nothing. Called with only a certificate, it checks
        /// existence and state alone.
        /// </summary>
        private static void CheckCertificateCanBeUsed(
            Certificate certificate,
            Domain.BO.Guest guest = null,
            decimal? paymentSum = null,
            string number = null,
            bool hasNotSentSum = false)
        {
            if (certificate == null)
            {
                throw new JalneLioException($"Certificate with number {number} not found.", Resources.CertificateNotFound);
            }

            if (!certificate.CanBeUsed)
            {
                if (certificate.IsDeleted)
                {
                    throw new JalneLioException($"Certificate {certificate} is deleted.", Resources.CertificateIsDeleted);
                }

                if (certificate.IsBlocked)
                {
                    throw new JalneLioException(
                        $"Certificate {certificate} was blocked on {certificate.BlockDate:dd.MM.yyyy} with the reason '{certificate.BlockReason}'.",
                        string.Format(Resources.CertificateIsBlockedWithReason, certificate.Number, certificate.BlockDate, certificate.BlockReason));
                }

                if (certificate.IsExpired)
                {
                    throw new JalneLioException($"Certificate {certificate} is expired.", Resources.CertificateIsExpired);
                }

                if (!certificate.IsActivated)
                {
                    throw new JalneLioException($"Certificate {certificate} is not activated.", Resources.CertificateIsNotActivated);
                }

                if (certificate.Balance <= decimal.Zero)
                {
                    throw new JalneLioException($"Certificate {certificate} balance is empty.", Resources.CertificateBalanceIsEmpty);
                }
            }

            // Еще тестовый гость может имелся у заказа (при предзаказе у специального гостя),
            // Только данный гость не ляжет в заказ, так как заказ не может быть привязан к
            // тестовому гостю.
            if (guest != null &&
                (certificate.GuestId != null && !certificate.GuestId.Equals(guest.Id) || //сертификат принадлежит другому гостю
                 certificate.MainServerGuestId != null && certificate.GuestId == null //гостевой сертификат, но не инициализированный
                ))
            {
                // Since && binds tighter than ||, this throws when a guest is given and the
                // certificate either belongs to another local guest or has a main-server guest but
                // no local one.
                throw new JalneLioException(
                    $"Guest {guest} can't use certificate {certificate}. It is binded to another guest ({certificate.GuestIdForLog}).",
                    string.Format(Resources.CertificateBelongsToGuestDifferentFromOrder, certificate.Number));
            }

            //Эта проверка не работает, когда просто применяются скидки (а не проводятся транзакции),
            //поэтому после применения скидок может возникнуть ошибка
            if (paymentSum != null && certificate.Balance < paymentSum)
            {
                // Example: a balance of 200 with a required 250 throws; a required sum equal to
                // the balance passes.
                throw new JalneLioException(
                    $"Certificate {certificate} balance is less then required payments sum: {paymentSum}.", Resources.NotEnoughMoneyOnCertificateBalance);
            }

            // Only series certificates are blocked by unsent sums; other types pass even with
            // pending transactions.
            if (certificate.CertificateType == CertificateType.Series &&
                hasNotSentSum)
            {
                throw new JalneLioException($"Certificate {certificate} already used.", Resources.CertificateIsAlreadyUsed);
            }
        }

		private void CancelPayInternal(CallContext ctx, CancelPayRequest request)
		{
			if (ctx == null)
				throw new ArgumentNullException(nameof(ctx));
			if (request == null)
				throw new ArgumentNullException(nameof(request));

			// GetById loads the order; the cancellation itself is done by CancelPayImpl.
			var order = Domain.Repositories.Order.GetById(request.OrderId);
			this.CancelPayImpl(ctx.Session, order, request.TransactionId);
		}

		/// <summary>
		/// An order with neither guest nor certificate has nothing paid from balances, so the call
		/// logs an error and returns without throwing.
		/// </summary>
		private void CancelPayImpl(ISession session, Order order, Guid transactionId)
		{
			if (session == null)
				throw new ArgumentNullException(nameof(session));
			if (order == null)
				throw new ArgumentNullException(nameof(order));

			LogExtensions.DebugFormat(Log, "Cancel pay for order {0}{1}", order.Id, TerminalIdForLog);

			if (!order.GuestId.HasValue && !order.CertificateId.HasValue)
			{
				LogExtensions.ErrorFormat(Log, "Order {0} is not binded to user or certificate. Nothing to cancel.", order.Id);
				return;
			}

			loyaltyService.CancelPayment(session, order, transactionId);
		}

        /// <summary>
        /// Always returns a non-null RefundResult with an empty string, so TryGetThroughCache
        /// stores it and answers later identical requests from the cache.
        /// </summary>
        private RefundResult RefundInternal(CallContext ctx, RefundRequest request)
        {
            if (ctx == null)
                throw new ArgumentNullException(nameof(ctx));
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            LogExtensions.DebugFormat(Log, "Refund for order {0}{1}", request.OrderId, TerminalIdForLog);

            RefundImpl(ctx.Session, request);
            return new RefundResult(string.Empty);
        }

        /// <summary>
        /// Orders with no guest, certificate or coupon are skipped with an info log. Otherwise the
        /// loyalty result is aborted first and the coupon is deactivated second; CouponDeactivation
        /// does nothing when there is no coupon.
        /// </summary>
        private void RefundImpl(ISession session, RefundRequest request)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var orderId = request.OrderId;

            Order order = Domain.Repositories.Order.GetById(orderId);
            if (order.GuestId == null && order.CertificateId == null && order.CouponId == null)
            {
                Log.Info($"Refund is called for anonymous order: {request}. Skipping refund.");
            }
            else
            {
                LogExtensions.DebugFormat(Log, "Aborting loyalty result for order {0}.", orderId);
                loyaltyService.AbortLoyaltyResult(session, order);

                CouponDeactivation(session, order);

                LogExtensions.DebugFormat(Log, "Refund for order {0} is successfull.", orderId);
            }
        }

        /// <summary>
        /// Delegates to ResetImpl with ResetOrderTransaction and Reset mode, in which a closed
        /// order is not processed.
        /// </summary>
        private void ResetInternal(CallContext ctx, ResetRequest request)
        {
            if (ctx == null)
                throw new ArgumentNullException(nameof(ctx));
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            LogExtensions.DebugFormat(Log, "Reset for order {0}{1}", request.OrderId, TerminalIdForLog);
            ResetImpl<ResetOrderTransaction>(ctx: ctx, orderId: request.OrderId, mode: ResetMode.Reset);
        }

        /// <summary>
        /// Delegates to ResetImpl with AbortOrderTransaction and Abort mode, the only mode allowed
        /// past a closed order.
        /// </summary>
        private void AbortInternal(CallContext ctx, AbortRequest request)
        {
            if (ctx == null)
                throw new ArgumentNullException(nameof(ctx));
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            LogExtensions.DebugFormat(Log, "Abort for order {0}{1}", request.OrderId, TerminalIdForLog);
            ResetImpl<AbortOrderTransaction>(ctx: ctx, orderId: request.OrderId, mode: ResetMode.Abort);
        }

        /// <summary>
        /// Selects the checks in ResetImpl: Abort may go past a closed order and stores the order
        /// sum on its transaction, while Reset stops at a closed order.
        /// </summary>
        private enum ResetMode
        {
            Abort,
            Reset
        }

        /// <summary>
        /// Steps in order. A missing order ends quietly, and the coupon binding is removed even for
        /// orders that are then skipped. Orders without guest or certificate stop, Reset stops at a
        /// closed order, and any mode stops at an aborted order. An order that was never closed
        /// only has its unconfirmed transactions cleared. Only closed orders reach the rollback of
        /// wallet refills and counters and the final transaction.
        /// </summary>
        private void ResetImpl<T>(CallContext ctx, Guid orderId, ResetMode mode) where T : Transaction, new()
        {
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));

            var order = Domain.Repositories.Order.TryGetById(orderId);
            if (order == null)
            {
                LogExtensions.InfoFormat(Log, "Order ({0}) not found.", orderId);
                return;
            }

            // Runs before the guest and certificate check, so orders without either still lose
            // their coupon.
            CancelCoupon(order);

            if (order.GuestId == null && order.CertificateId == null)
            {
                LogExtensions.WarnFormat(Log, "Order {0} is not binded to guest or certificate.", orderId);
                return;
            }

            if (mode != ResetMode.Abort &&
                Domain.Repositories.Transaction.CheckIfExistsByOrderId<CloseOrderTransaction>(ctx.Session, orderId))
            {
                LogExtensions.WarnFormat(Log, "Incorrect use of {0}. Order {1} is closed.", mode, orderId);
                return;
            }

            // Stops a second abort, and a reset after an abort.
            if (Domain.Repositories.Transaction.CheckIfExistsByOrderId<AbortOrderTransaction>(ctx.Session, orderId))
            {
                LogExtensions.WarnFormat(Log, "Incorrect use of {0}. Order {1} is aborted.", mode, orderId);
                return;
            }

            // Past this check the order is closed; an open order only loses its unconfirmed
            // transactions and no reset or abort transaction is written.
            if (!Domain.Repositories.Transaction.CheckIfExistsByOrderId<CloseOrderTransaction>(ctx.Session, orderId))
            {
                Log.Warn($"Order {orderId} was not closed. Resetting unconfirmed transactions.");
                Domain.Repositories.Transaction.ClearUnconfirmedTransactions(ctx.Session, orderId, true);
                return;
            }

            LogExtensions.DebugFormat(Log, "Resetting wallet refills for order {0}.", order.Id);

            Domain.BO.Guest guest = null;
            if (order.GuestId.HasValue)
            {
                guest = Domain.Repositories.Guest.GetById(ctx.Session, order.GuestId.Value);

                // Refills produced by this order are reset first for the guest and then, if there
                // is one, for the guest's referrer.
                var sum = CancelWalletRefills(ctx.Session, order, guest);
                if (sum > decimal.Zero)
                {
                    Log.Debug($"Reset wallet refills for total {sum} for order {order.Id}, for guest.");
                }

                if (guest.ReferrerId.HasValue)
                {
                    var refGuest = Domain.Repositories.Guest.GetById(ctx.Session, guest.ReferrerId.Value);

                    if (CancelWalletRefills(ctx.Session, order, refGuest) > decimal.Zero)
                    {
                        Log.Debug($"Reset wallet refills for total {sum} for order {order.Id}, for referrer {refGuest.Id}.");
                    }
                }

                // Counter changes are reversed only when the order has a guest.
                CancelCounterChanges(ctx.Session, order, guest);
            }

            // For a certificate-only order the transaction carries a null guest.
            var transaction = new T
                                  {
                                      OrderId = order.Id,
                                      Guest = guest,
                                      CertificateId = order.CertificateId,
                                      CreatedOn = SystemTime.NowOffset
                                  };

            // Если этот ресет происходит из за аборта, то
            // Нужно паралельно с ресетом также сделать аборт.
            if (mode == ResetMode.Abort)
            {
                // In Abort mode T is AbortOrderTransaction, so the cast succeeds; the transaction
                // records the order's SumAfterAllDiscounts.
                var abortTransaction = transaction as AbortOrderTransaction;
                abortTransaction.Sum = order.SumAfterAllDiscounts;

                Domain.Repositories.Transaction.Add(ctx.Session, abortTransaction);
            }
            else
            {
                Domain.Repositories.Transaction.Add(ctx.Session, transaction);
            }
        }

        /// <summary>
        /// Clears the binding and saves the order only when a coupon is bound. Unlike
        /// CouponDeactivation it writes no transaction and leaves the coupon's WhenActivated alone.
        /// </summary>
        private static void CancelCoupon(Order order)
        {
            if (order.CouponId == null)
            {
                return;
            }

            order.CouponId = null;
            Domain.Repositories.Order.Update(order);
        }

        /// <summary>
        /// Resets every refill from this order for the guest that has not been reset yet and
        /// returns their total, or zero when there are none. Example: refills of 30 and 20 return
        /// 50.
        /// </summary>
        private static decimal CancelWalletRefills(ISession session, Order order, Domain.BO.Guest guest)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (order == null) throw new ArgumentNullException(nameof(order));
            if (guest == null) throw new ArgumentNullException(nameof(guest));

            var refills = Domain.Repositories.Transaction.GetNotResetRefillWalletFromOrderTransactions(session, guest, order.Id);
            if (!refills.Any())
            {
                return decimal.Zero;
            }

            foreach (var refillTransaction in refills)
            {
                Domain.Repositories.Transaction.ResetTransaction(session, refillTransaction);
            }

            return refills.Sum(x => x.Sum);
        }

        /// <summary>
        /// Reverses each counter change recorded for the order by processing an operation with the
        /// negated difference, so a change of +5 is undone with -5. Each reversal uses the guest
        /// and order stored on its own transaction.
        /// </summary>
        private static void CancelCounterChanges(ISession session, Order order, Domain.BO.Guest guest)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (guest == null)
                throw new ArgumentNullException(nameof(guest));

            var counterChanges = Domain.Repositories.Transaction.GetAllByOrderId(session, order.Id).OfType<ChangeCounterValueTransaction>();

            if (!counterChanges.Any())
            {
                return;
            }

            var operationProcessor = new OperationProcessor(session);

            foreach (var operation in counterChanges)
            {
                operationProcessor.Process(new ChangeCounterValueOperation(operation.Guest.Id, operation.CounterMetricId, -operation.ValueDiff, Guid.Empty),
                                           operation.OrderId.Value);
            }
        }

        /// <summary>
        /// Finds the combo group by action id and group id; Single throws when the group is missing
        /// or duplicated. It then asks ComboAction for the most profitable candidate among the
        /// supplied items. No candidate gives 0, and so does a candidate without
        /// PriceModificationAmount.
        /// </summary>
        private decimal? GetComboProductPriceInternal(CallContext ctx, GetComboProductPriceRequest request)
        {
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));
            if (request == null) throw new ArgumentNullException(nameof(request));

            var product = ComboAction.GetMostProfitableProductCandidate(GetComboGroup(ctx.Session,
                                                                                           request.ComboSourceActionId,
                                                                                           request.Group.ComboGroupId),
                                                                             request.Group.OrderItemWithModifiers.Select(PosToEngineConverter.FromDto).ToArray());
            return product == null ? decimal.Zero : product.PriceModificationAmount.GetValueOrDefault();
        }

        private decimal GetComboPriceInternal(CallContext ctx, GetComboPriceRequest request)
        {
            // Only the price is kept from the engine's result.
            var priceResult = CalculateComboPrice(ctx, request);

            return priceResult.Price;
        }

        private CalculateComboPriceResult CheckAndGetComboPriceInternal(CallContext ctx, GetComboPriceRequest request)
        {
            // The whole engine result is converted to the contract DTO.
            var priceResult = CalculateComboPrice(ctx, request);

            return priceResult.ToDto();
        }

        /// <summary>
        /// Groups are keyed by ComboGroupId, so two groups with the same id make ToDictionary throw
        /// ArgumentException; prices are calculated with the organization's MinimumDenomination.
        /// </summary>
        private static LoyaltyProgramEngine.Operations.CalculateComboPriceResult CalculateComboPrice(CallContext ctx, GetComboPriceRequest request)
        {
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));
            if (request == null) throw new ArgumentNullException(nameof(request));

            var organizationSettings = ctx.Session.GetSingleton<OrganizationSettings>();

            return GetComboAction(ctx.Session, request.ComboSourceActionId).CalculateComboPrice(
                       request.Groups.ToDictionary(
                           cg => cg.ComboGroupId,
                           cg => cg.OrderItemWithModifiers.Select(PosToEngineConverter.FromDto).ToArray()),
                       organizationSettings.MinimumDenomination,
                       true);
        }

        /// <summary>
        /// Gathers the distinct category ids of ComboAvailableOperations in the discount campaigns,
        /// loads those categories that exist and are not deleted, and returns them. It also sets
        /// Category to null on every operation whose category was not loaded, so the DTO refers
        /// only to returned categories.
        /// </summary>
        private ICollection<ComboCategory> GetUsedComboCategories(ISession session, LoyaltyProgramEngine.LoyaltyResult loyaltyResult)
        {
            var comboAvailableOperations = loyaltyResult.DiscountMarketingCampaigns
			.SelectMany(p => p.Operations.OfType<LoyaltyProgramEngine.Operations.ComboAvailableOperation>())
			.Where(op => op.Category != null)
			.ToArray();

            var comboCategoryIds = comboAvailableOperations
                .Select(op => op.Category.Value)
                .Distinct()
                .ToArray();

            var comboCategories = Domain.Repositories.ComboCategory
                .GetAll(session)
                .Where(
                    c => !c.IsDeleted &&
                         comboCategoryIds.Contains(c.Id))
                .ToList();

            foreach (var comboAvailableOperation in comboAvailableOperations)
            {
                if (!comboCategories.Select(c => c.Id).Contains(comboAvailableOperation.Category.Value))
                {
                    comboAvailableOperation.Category = null;
                }
            }

            return comboCategories;
        }

        /// <summary>
        /// A missing action throws InvalidOperationException; an action that is not a combo fails
        /// at the cast with InvalidCastException.
        /// </summary>
        private static ComboAction GetComboAction(ISession session, Guid comboSourceActionId)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));

            var comboSettings = Domain.Repositories.MarketingCampaignAction.GetById(session, comboSourceActionId);
            if (comboSettings == null)
            {
                throw new InvalidOperationException($"Marketing campaing action {comboSourceActionId} not found.");
            }

            return (ComboAction)ActionConditionFactory.GetAction(comboSettings);
        }

        /// <summary>
        /// Looks in the action's current settings only; Single throws when the group id is absent
        /// or appears twice.
        /// </summary>
        private static ComboGroup GetComboGroup(ISession session, Guid comboSourceActionId, Guid comboGroupId)
        {
            return
                GetComboAction(session, comboSourceActionId).Settings.CurrentSettings.Groups.Single(
                    g => g.Id == comboGroupId);
        }

        /// <summary>
        /// Two organization settings shape the lookup: CreateGuestsOnServer in GuestsCheckinMode
        /// turns on checkMainForMissingGuests, and Legacy sync mode makes phone search ignore the
        /// search scope.
        /// </summary>
        private AuthGuestResult AuthorizeGuest(CallContext ctx, AuthData authData)
        {
            return GuestsHelper.AuthorizeGuest(
                session: ctx.Session,
                authData: authData,
                checkMainForMissingGuests: ctx.OrganizationSettings.GuestsCheckinMode.HasFlag(GuestsCheckinMode.CreateGuestsOnServer),
                searchByPhoneIgnoreScope: ctx.OrganizationSettings.PosSyncMode == PosSyncMode.Legacy,
                syncService: this.syncService);
        }

        /// <summary>
        /// Applies only to orders with HasIikoCardDiscounts and at least one item. The first time
        /// such an order is seen its DTO hash is stored and loyalty is skipped. Later calls keep
        /// skipping while the hash stays the same; on a change they store the new hash and return
        /// false, so loyalty is recalculated. The comparison is only as meaningful as the DTO's
        /// GetHashCode.
        /// </summary>
        private bool IgnoreDiscounts(ISession session, Contracts.Data.Order order, bool orderHasIikoCardDiscounts)
        {
            if (orderHasIikoCardDiscounts && order.Items.SafeAny())
            {
                var orderHash = session.Get<OrderHash>(order.Id);

                if (orderHash == null)
                {
                    session.Save(new OrderHash(order.Id, order.GetHashCode()));
                    Log.Info($"Loyalty will not be calculated because order has fixed BonusCard discounts (created through biz.API).");
                    return true;
                }

                if (order.GetHashCode() == orderHash.HashCode)
                {
                    return true;
                }

                Log.Info("Order has fixed BonusCard discounts (created through biz.API) but changes are detected. Loyalty should be recalculated.");

                // The entity came from session.Get, so the new hash is written by NHibernate's
                // change tracking without an explicit Update.
                orderHash.HashCode = order.GetHashCode();
            }

            return false;
        }

        /// <summary>
        /// Stores int.MinValue as the hash, creating the row when none exists. An existing row then
        /// makes a later IgnoreDiscounts call take the changed-hash path, which recalculates,
        /// instead of the first-seen path, which skips loyalty.
        /// </summary>
        private void ResetHashCode(ISession session, Guid orderId)
        {
            var orderHash = session.Get<OrderHash>(orderId);

            if (orderHash == null)
            {
                session.Save(new OrderHash(orderId, int.MinValue));
                return;
            }

            orderHash.HashCode = int.MinValue;
            session.Update(orderHash);
        }

        /// <summary>
        /// Clears only the six order-dependent caches; the three combo caches keep their entries.
        /// </summary>
        internal void ResetCaches()
        {
            foreach (var cache in this.OrderDependentCaches)
            {
                cache.Reset();
            }
        }

        /// <summary>
        /// Returns the disposable from jalneLio.Common.Util.LogExecutionTime. When it is disposed,
        /// the callback adds addMs to the elapsed time, reports it as a computed call, and at 3000
        /// or more stores a LongExecutionTimeEvent. Example: 800 from the cache phase plus 2300
        /// measured gives 3100, which is stored as long. operationName defaults to the calling
        /// member's name.
        /// </summary>
        internal IDisposable LogExecutionTime([CallerMemberName] string operationName = null, long addMs = 0)
        {
            return jalneLio.Common.Util.LogExecutionTime(
                Log,
                operationName,
                elapsed =>
                {
                    elapsed += addMs;
                    this.execTimeMetricService.AddExecTimeMetric(operationName, elapsed, false);

                    if (elapsed >= 3000)
                    {
                        // The event is written on a separate task in its own transaction, so the
                        // request does not wait for it or observe its outcome.
                        Task.Factory.StartNew(() =>
                        {
                            this.GetSessionManager().RunTransacted(session =>
                            {
                                var longExecutionTimeEvent = new LongExecutionTimeEvent
                                                                 {
                                                                     Method = operationName,
                                                                     ExecutionTime = elapsed
                                                                 };
                                Domain.Repositories.MonitoringEvent.Add(
                                    session,
                                    new MonitoringEvent(EventType.LongExecutionTime, longExecutionTimeEvent.ToJson()));
                            });
                        });
                    }
                });
        }

        /// <summary>
        /// Returns a held lock for the order id. The object comes from orderIdLocks and is wrapped
        /// in DisposableLock, and then the dictionary is read again. If cleanup has removed or
        /// replaced the entry in between, the lock is released, a warning is sent and the whole
        /// call repeats, so callers end up on the object now in the dictionary. Each successful
        /// acquisition schedules a cleanup five minutes later.
        /// </summary>
        internal IDisposable LockOrder(IOrderDependentPosCacheRequest request)
        {
            var lockObject = this.orderIdLocks.GetOrAdd(request.OrderId, () => new object());
            var orderLock = new DisposableLock(lockObject);

            if (!this.orderIdLocks.TryGetValue(request.OrderId, out var currentLockObject) || currentLockObject != lockObject)
            {
                LogWarningToBizAsync("Lock acquisition failed due to change of lock object");
                orderLock.Dispose();
                return this.LockOrder(request);
            }

            Task.Factory.StartNew(() => this.TryCleanupOrderLockObject(request.OrderId));

            return orderLock;
        }

        /// <summary>
        /// After five minutes the entry is removed while its lock is held, so removal waits for any
        /// current holder. A caller that later wraps the removed object sees the mismatch in
        /// LockOrder and retries with a new one.
        /// </summary>
        private async Task TryCleanupOrderLockObject(Guid orderId)
        {
            await Task.Delay(TimeSpan.FromMinutes(5));

            if (this.orderIdLocks.TryGetValue(orderId, out var lockObject))
            {
                lock (lockObject)
                {
                    this.orderIdLocks.TryRemove(orderId, out _);
                }
            }
        }

        /// <summary>
        /// Delegates to syncService.Synchronize with false.
        /// </summary>
        public void Synchronize()
        {
            this.syncService.Synchronize(false);
        }

		public void SynchronizeOperational()
		{
		}
    }
}
