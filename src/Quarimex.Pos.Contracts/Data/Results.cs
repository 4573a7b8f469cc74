/*
 * Plain data shapes the POS service returns. They cover guest data, the campaigns that apply to an
 * order with their payment limits and refill sums, and the results of check-in, authorization,
 * close, refund, coupon validation, ping and access grant. Connection settings live here too. The
 * classes carry no logic beyond a few constructors that copy their arguments into properties.
 */
using System;
using Quarimex.Pos.Contracts.Data.Guests;

namespace Quarimex.Pos.Contracts.Data
{
	public class GuestCategoryInfo
	{
		public Guid Id { get; set; }

		public string Name { get; set; }
	}

	public class UserData
	{
		public Guid Id { get; set; }

		public string Name { get; set; }

		public string LastName { get; set; }

		public string Phone { get; set; }

		public string Email { get; set; }

		public Sex Sex { get; set; }

		public DateTime? Birthday { get; set; }

		/// <summary>
		/// No constructor sets this array, so it stays null unless the producer assigns it.
		/// </summary>
		public GuestCategoryInfo[] Categories { get; set; }

		public ReferrerInfo Referrer { get; set; }
	}

	public class PaymentLimit
	{
		public decimal MinSum { get; set; }

		public decimal MaxSum { get; set; }
	}

	public class Refill
	{
		/// <summary>
		/// Refill has no parameterless constructor, so every instance is made with an explicit sum.
		/// </summary>
		public Refill(decimal sum)
		{
			Sum = sum;
		}

		public decimal Sum { get; set; }
	}

	public class ApplicableMarketingCampaignInfo
	{
		public Guid MarketingCampaignId { get; set; }

		public int Order { get; set; }

		public Guid WalletId { get; set; }

		public string ProgramName { get; set; }

		public ProgramType ProgramType { get; set; }

		/// <summary>
		/// PaymentLimit and Refill are separate objects and may be null when the producer leaves
		/// them unset.
		/// </summary>
		public PaymentLimit PaymentLimit { get; set; }

		public Refill Refill { get; set; }

		public bool NeedVerifyGuest { get; set; }
	}

	public class CheckinResult
	{
		public UserData UserData { get; set; }

		public LoyaltyResult LoyaltyResult { get; set; }

		public ApplicableMarketingCampaignInfo[] ApplicableMarketingCampaignInfos { get; set; }

		public string ChequeFooter { get; set; }
	}

	public class AuthorizeResult
	{
		/// <summary>
		/// AuthorizeResult is always built through this constructor, which copies the guest data
		/// and both card values as given, nulls included.
		/// </summary>
		public AuthorizeResult(UserData userData, string cardTrack, string cardNumber)
		{
			UserData = userData;
			CardTrack = cardTrack;
			CardNumber = cardNumber;
		}

		public UserData UserData { get; set; }

		public string CardTrack { get; set; }

		public string CardNumber { get; set; }
	}

	public class CloseResult
	{
		public LoyaltyResult LoyaltyResult { get; set; }

		public string ChequeFooter { get; set; }
	}

	public class RefundResult
	{
		public RefundResult(string chequeFooter)
		{
			ChequeFooter = chequeFooter;
		}

		public string ChequeFooter { get; set; }
	}

	/// <summary>
	/// The controller's ValidateCoupon sets IsValid exactly when it has no error text, so
	/// ErrorMessage is null for every valid coupon.
	/// </summary>
	public class CouponValidationResult
	{
		public string Number { get; set; }

		public bool IsValid { get; set; }

		public string ErrorMessage { get; set; }
	}

	public class ValidateCouponsResult
	{
		public CouponValidationResult[] Coupons { get; set; }
	}

	public class GetRefillSumResponse
	{
		/// <summary>
		/// The controller returns a default instance, with Sum 0, when the order has no guest.
		/// </summary>
		public decimal Sum { get; set; }
	}

	public class QuarimexPosSettings
	{
		public string Login { get; set; }

		public string Password { get; set; }

		public string MainServerHost { get; set; }

		public int BizPortToSync { get; set; }
	}

	public class PingResult
	{
		public string Version { get; set; }

		public string State { get; set; }
	}

	public class GrantAccessResult
	{
		public GrantAccessResult(bool success, string message)
		{
			Success = success;
			Message = message;
		}

		public bool Success { get; set; }

		public string Message { get; set; }
	}
}
