/*
 * Requests along an order's life in IQuarimexService: checkin, update, authorize, pay and cancel,
 * close, refund, reset, abort, and unbinding guests or coupons. Requests built on PosCachedRequest
 * carry a RequestId and compare by JSON. Requests built only on OrderRequest carry just an OrderId
 * and use reference equality. Requests that hold a whole Order take their OrderId from it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Quarimex.Pos.Contracts.Data.Deliveries;

namespace Quarimex.Pos.Contracts.Data
{
	/// <summary>
	/// SearchScope tells how to read Credential, e.g. as a phone number or a card track.
	/// </summary>
	public class AuthData
	{
		public string Credential { get; set; }

		public UserSearchScope SearchScope { get; set; }
	}

	/// <summary>
	/// Meets IOrderDependentPosCacheRequest with an OrderId read from Order, not stored on its own.
	/// </summary>
	public abstract class OrderDataRequest : PosCachedRequest, IOrderDependentPosCacheRequest
	{
		/// <summary>
		/// Guid.Empty when Order is null. JsonIgnore keeps it out of the JSON, so Order.Id alone
		/// enters the JSON-based equality.
		/// </summary>
		[JsonIgnore]
		public Guid OrderId => Order?.Id ?? Guid.Empty;

		public Order Order { get; set; }

		public Delivery Delivery { get; set; }
	}

	public class CheckinRequest : OrderDataRequest
	{
		public AuthData AuthData { get; set; }

		public Guid[] ApplicableMarketingCampaignIds { get; set; }

		/// <summary>
		/// Flags, so automatic discounts and manual repricing can be asked for together.
		/// </summary>
		public DiscountsMode DiscountsMode { get; set; }
	}

	public class UpdateOrderRequest : OrderDataRequest
	{
		/// <summary>
		/// Sets every property but ManualConditionsActivationInfo, which stays null until assigned.
		/// </summary>
		public UpdateOrderRequest(Order order, Delivery delivery, Guid[] paymentMarketingCampaigns, string[] coupons,
			Guid[] activatedManualConditions, ChequeGenerationMode chequeGenerationMode, DiscountsMode discountsMode, bool hasIikoCardDiscounts)
		{
			Order = order;
			Delivery = delivery;
			PaymentMarketingCampaigns = paymentMarketingCampaigns;
			Coupons = coupons;
			ActivatedManualConditions = activatedManualConditions;
			ChequeGenerationMode = chequeGenerationMode;
			DiscountsMode = discountsMode;
			HasIikoCardDiscounts = hasIikoCardDiscounts;
		}

		public Guid[] PaymentMarketingCampaigns { get; set; }

		public string[] Coupons { get; set; }

		public Guid[] ActivatedManualConditions { get; set; }

		/// <summary>
		/// Maps a condition Id to true or false.
		/// </summary>
		public Dictionary<Guid, bool> ManualConditionsActivationInfo { get; set; }

		public ChequeGenerationMode ChequeGenerationMode { get; set; }

		public DiscountsMode DiscountsMode { get; set; }

		public bool HasIikoCardDiscounts { get; set; }
	}

	public class CloseRequest : OrderDataRequest
	{
	}

	public class AuthorizeRequest : CachedOrderRequest
	{
		public AuthData AuthData { get; set; }

		public bool IsMobile { get; set; }
	}

	public class GetPaymentsRequest : CachedOrderRequest
	{
		public Guid[] PaymentMarketingCampaigns { get; set; }
	}

	/// <summary>
	/// Sets the inherited OrderId and RequestId, so a repeated refund with the same RequestId and
	/// order gives equal JSON.
	/// </summary>
	public class RefundRequest : CachedOrderRequest
	{
		public RefundRequest(Guid orderId, Guid requestId)
		{
			OrderId = orderId;
			RequestId = requestId;
		}
	}

	/// <summary>
	/// Finds the order by its number and sum rather than by an Id.
	/// </summary>
	public class RefundExternalRequest
	{
		public string OrderNumber { get; set; }

		public decimal OrderSum { get; set; }
	}

	public class WalletPayment
	{
		public Guid WalletId { get; set; }

		public decimal Sum { get; set; }

		/// <summary>
		/// Gives "wallet id: sum", e.g. "…: 150.00".
		/// </summary>
		public override string ToString() => $"{WalletId}: {Sum}";
	}

	/// <summary>
	/// Built on OrderRequest, so there is no RequestId and equality is by reference; TransactionId
	/// names the payment that CancelPayRequest refers to.
	/// </summary>
	public class PayRequest : OrderRequest
	{
		public Guid TransactionId { get; set; }

		public WalletPayment[] Payments { get; set; }
	}

	public class CancelPayRequest : OrderRequest
	{
		public Guid TransactionId { get; set; }
	}

	public class ResetRequest : OrderRequest
	{
	}

	public class AbortRequest : OrderRequest
	{
	}

	public class UnbindGuestFromOrderRequest : OrderRequest
	{
	}

	public class UnbindAllCouponsFromOrderRequest : OrderRequest
	{
	}

	public class UnbindCouponFromOrderRequest : OrderRequest
	{
		public string CouponNumber { get; set; }
	}

	public class BindCertificateRequest : OrderRequest
	{
		public string CertificateNumber { get; set; }
	}

	/// <summary>
	/// A plain class: OrderId here does not make it an IOrderDependentPosCacheRequest.
	/// </summary>
	public class ValidateCouponsRequest
	{
		public Guid OrderId { get; set; }

		public string[] Coupons { get; set; }
	}

	public class GetRefillSumRequest
	{
		public Guid OrderId { get; set; }
	}

	public class PostFrontMonitoringDataRequest
	{
		public string Data { get; set; }
	}
}
