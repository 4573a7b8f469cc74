/*
 * This part of the POS service handles token requests, unbinding coupons from an order, combo
 * information, front monitoring data, coupon validation and an order's refill sum. Each call runs
 * its work through the Call/Run...WrapException helpers, passing a resource message and the method
 * name, and most also log execution time. Orders are read from the order repository without the
 * session, while coupons, transactions, campaigns and guests go through it. Unbinding also locks
 * the order and then resets its hash and cache entries.
 */
namespace Quarimex.Pos.Host
{
    using System;
    using System.Linq;
    using jalneLio.Service.Contracts.Front.Exceptions;
    using LoyaltyProgramEngine;
    using LoyaltyProgramEngine.Actions;
    using LoyaltyProgramEngine.Common;
    using midaRex.Pos.Common.Services;
    using NHibernate;
    using Quarimex.Pos.Contracts.Data;
    using Quarimex.Pos.Contracts.Data.Requests;
    using Quarimex.Pos.Domain.BO.Monitoring;
    using Quarimex.Pos.Host.Properties;

    public sealed partial class QuarimexPosController : IQuarimexPosService
    {
        public string RequestAccessToken(AccessTokenRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            return this.GetAccessToken(request.UserName, request.Password, request.TerminalId, request.ClientProtocol, request.ClientType,
                request.MachineName, request.RmsVersion);
        }

        public void UnbindAllCouponsFromOrder(UnbindAllCouponsFromOrderRequest request) =>
            UnbindCoupon(request, null, nameof(UnbindAllCouponsFromOrder));

        /// <summary>
        /// A null number becomes an empty string so that it is not taken as "all"; the empty number
        /// is then looked up like any other.
        /// </summary>
        public void UnbindCouponFromOrder(UnbindCouponFromOrderRequest request) =>
            UnbindCoupon(request, request.CouponNumber ?? string.Empty, nameof(UnbindCouponFromOrder));

        // couponNumber == null: отвязать все купоны заказа
        private void UnbindCoupon(OrderRequest request, string couponNumber, string methodName)
        {
            // The lock is taken before the timer starts, so time spent waiting for the lock is not
            // included in the logged execution time.
            using (this.LockOrder(request))
            using (LogExecutionTime(methodName))
            {
                this.RunTransactedCallContextWrapException(
                    ctx =>
                    {
                        Log.Debug($"Unbind coupon {couponNumber ?? "(all)"} from order {request.OrderId}{TerminalIdForLog}");
                        var order = Domain.Repositories.Order.GetById(request.OrderId);
                        // Coupons cannot be changed on an order that has a close transaction that
                        // has not been reset.
                        if (Domain.Repositories.Transaction.IsOrderClosed(ctx.Session, order.Id))
                            throw new InvalidOperationException("Can not unbind coupon from closed order.");

                        if (couponNumber != null)
                        {
                            var coupon = Domain.Repositories.Coupon.TryGetByNumber(ctx.Session, couponNumber)
                                ?? throw new JalneLioException("Coupon is not found by number " + couponNumber, Resources.CouponNotFound);
                            // A coupon that is not the one bound to this order leaves the order
                            // unchanged and raises no error.
                            if (order.CouponId != coupon.Id)
                                return;
                        }

                        // This check also ends the "all" mode quietly when the order has no
                        // coupon.
                        if (order.CouponId == null)
                            return;

                        // The stored order is updated first; then its hash is reset and the order
                        // is removed from caches, so later requests do not see the coupon.
                        order.CouponId = null;
                        Domain.Repositories.Order.Update(order);
                        ResetHashCode(ctx.Session, order.Id);
                        this.RemoveOrderFromCaches(request);
                    },
                    Resources.UpdateOrderOperationFailed,
                    methodName);
            }
        }

        public CombosInfoResult GetCombosInfo(GetCombosInfoRequest request)
        {
            using (LogExecutionTime())
            {
                // Only active campaigns and Combo-kind actions are included. Each action goes
                // through the factory and is cast to ComboAction, so a different type returned
                // there throws. Deleted combo categories are left out.
                return this.CallTransactedWrapException(
                    session => new CombosInfoResult
                    {
                        ComboSpecifications = Domain.Repositories.MarketingCampaign.GetAll(session)
                            .Where(c => c.IsActive)
                            .SelectMany(c => c.Bindings)
                            .SelectMany(b => b.Actions)
                            .Where(a => a.Kind == ActionKinds.Combo)
                            .Select(a => ConvertActionToSpecification((ComboAction)ActionConditionFactory.GetAction(a)))
                            .ToArray(),
                        ComboCategories = Domain.Repositories.ComboCategory.GetAll(session)
                            .Where(c => !c.IsDeleted)
                            .Select(c => new ComboCategoryInfo { Id = c.Id, Name = c.Name })
                            .ToArray()
                    },
                    Resources.GetComboPriceOperationFailed,
                    nameof(GetCombosInfo));
            }
        }

        public ComboSpecification GetComboSpecification(GetComboSpecificationRequest request)
        {
            using (LogExecutionTime())
            {
                return this.CallTransactedWrapException(
                    session => ConvertActionToSpecification(GetComboAction(session, request.ComboSourceActionId)),
                    Resources.GetComboPriceOperationFailed,
                    nameof(GetComboSpecification));
            }
        }

        public void PostFrontMonitoringData(PostFrontMonitoringDataRequest request)
        {
            // A null request, null data or empty data is rejected; data made only of whitespace is
            // accepted.
            if (string.IsNullOrEmpty(request?.Data))
                throw new ArgumentException("Monitoring data must be not empty.", nameof(request));

            this.RunTransactedWrapException(
                session => Domain.Repositories.MonitoringEvent.Add(session, new MonitoringEvent(EventType.FrontMonitoring, request.Data)),
                Resources.ServiceWasRendered,
                nameof(PostFrontMonitoringData));
        }

        public ValidateCouponsResult ValidateCoupons(ValidateCouponsRequest request)
        {
            using (LogExecutionTime())
            {
                return this.CallTransactedWrapException(
                    session => new ValidateCouponsResult
                    {
                        Coupons = (request.Coupons ?? Array.Empty<string>()).Select(number => ValidateCoupon(session, request.OrderId, number)).ToArray()
                    },
                    Resources.UpdateOrderOperationFailed,
                    nameof(ValidateCoupons));
            }
        }

        private static CouponValidationResult ValidateCoupon(ISession session, Guid orderId, string number)
        {
            var coupon = Domain.Repositories.Coupon.TryGetByNumber(session, number);
            // The first failing check wins, in this order: not found, deleted, already activated,
            // then used in another order. For example, a coupon that is both deleted and activated
            // is reported as deleted.
            var error =
                coupon == null ? Resources.CouponNotFound :
                coupon.IsDeleted ? Resources.CouponIsDeleted :
                coupon.WhenActivated != null ? Resources.CouponWasAlreadyActivated :
                coupon.Reusable == false && Domain.Repositories.Order.IsCouponUsedExceptOfSpecificOrder(coupon.Id, orderId) ? Resources.CouponIsUsedInAnotherOrder :
                null;
            return new CouponValidationResult { Number = number, IsValid = error == null, ErrorMessage = error };
        }

        public GetRefillSumResponse GetRefillSum(GetRefillSumRequest request)
        {
            using (LogExecutionTime())
            {
                return this.CallTransactedWrapException(
                    session =>
                    {
                        var order = Domain.Repositories.Order.GetById(request.OrderId);
                        // An order without a guest returns Sum 0.
                        if (order.GuestId == null)
                            return new GetRefillSumResponse();

                        var guest = Domain.Repositories.Guest.GetById(session, order.GuestId.Value);
                        // Refills of the order that have been reset are excluded, so a refill of
                        // 100 followed by its reset gives 0.
                        return new GetRefillSumResponse
                        {
                            Sum = Domain.Repositories.Transaction.GetNotResetRefillWalletFromOrderTransactions(session, guest, order.Id).Sum(t => t.Sum)
                        };
                    },
                    Resources.GetPaymentsOperationFailed,
                    nameof(GetRefillSum));
            }
        }
    }
}
