/*
 * A single-table hierarchy of the loyalty transactions that the POS records for orders, guests,
 * wallets, coupons, categories, counters and SMS. Each subclass constructor fills only the fields
 * its kind needs and leaves the rest at their defaults, so a DiscountSumTransaction, for example,
 * has no Wallet and moves no balance. The Unconfirmed subclasses set IsUnconfirmed in every
 * constructor, which the protected setter allows only subclasses to do. IsSent stays false until
 * the transaction is sent, and UserWalletRepository.GetAccurateBalance adds the unsent wallet
 * transactions to the known balance.
 */
using System;
using jalneLio.Common.Domain.BO.DB;

namespace Quarimex.Pos.Domain.BO.Transaction
{
	public interface IPosTransaction
	{
		Guid Id { get; }
	}

	public interface IPayFromBalanceTransaction : IPosTransaction
	{
		Wallet Wallet { get; }

		Guid? ExternalTransactionId { get; }
	}

	public interface ICancelTransaction
	{
		Transaction CancelledTransaction { get; }
	}

	// One table for the hierarchy; a transaction with a Wallet changes that wallet's balance by Count ?? Sum.
	public abstract class Transaction : Entity, IPosTransaction
	{
		public DateTimeOffset CreatedOn { get; set; }

		public Guid? OrderId { get; set; }

		public Guest Guest { get; set; }

		public Guid? CertificateId { get; set; }

		/// <summary>
		/// Null for the kinds that do not touch a wallet, and GetAccurateBalance matches on this
		/// wallet's id.
		/// </summary>
		public Wallet Wallet { get; set; }

		public decimal Sum { get; set; }

		/// <summary>
		/// When set, it replaces Sum as the amount applied to the wallet: Count 3 with Sum 150
		/// changes the balance by 3.
		/// </summary>
		public int? Count { get; set; }

		public Guid? MarketingCampaignId { get; set; }

		public Guid? ActionId { get; set; }

		public string Description { get; set; }

		public bool SendCustomSms { get; set; }

		// the unconfirmed ones belong to an order not closed yet: never sent, confirmed on close
		public bool IsUnconfirmed { get; protected set; }

		public bool IsReset { get; set; }

		public bool IsSent { get; set; }
	}

	public class CloseOrderTransaction : Transaction
	{
		/// <summary>
		/// NHibernate uses this constructor, and the public one fills the fields.
		/// </summary>
		protected CloseOrderTransaction()
		{
		}

		public CloseOrderTransaction(PosOrder order, Guest guest, DateTimeOffset createdOn)
		{
			OrderId = order.Id;
			CertificateId = order.CertificateId;
			Guest = guest;
			// The order total after every discount; no Wallet is set, so this transaction changes
			// no balance.
			Sum = order.SumAfterAllDiscounts;
			CreatedOn = createdOn;
		}
	}

	public class AbortOrderTransaction : Transaction
	{
	}

	public class ResetOrderTransaction : Transaction
	{
	}

	public class CancelTransaction : Transaction, ICancelTransaction
	{
		public Transaction CancelledTransaction { get; set; }
	}

	public class DiscountSumTransaction : Transaction
	{
		protected DiscountSumTransaction()
		{
		}

		public DiscountSumTransaction(DateTimeOffset createdOn, Guest guest, Guid orderId, decimal sum, Guid? marketingCampaignId, Guid? actionId)
		{
			CreatedOn = createdOn;
			Guest = guest;
			OrderId = orderId;
			Sum = sum;
			MarketingCampaignId = marketingCampaignId;
			ActionId = actionId;
		}
	}

	public class DiscountSumTransactionUnconfirmed : DiscountSumTransaction
	{
		/// <summary>
		/// Loaded instances start out unconfirmed, like new ones.
		/// </summary>
		protected DiscountSumTransactionUnconfirmed()
		{
			IsUnconfirmed = true;
		}

		/// <summary>
		/// Takes the whole order but passes only its Id to the base constructor.
		/// </summary>
		public DiscountSumTransactionUnconfirmed(DateTimeOffset createdOn, Guest guest, PosOrder order, decimal sum, Guid? marketingCampaignId, Guid? actionId)
			: base(createdOn, guest, order.Id, sum, marketingCampaignId, actionId)
		{
			IsUnconfirmed = true;
		}
	}

	public class PayFromBalanceTransaction : Transaction, IPayFromBalanceTransaction
	{
		public Guid? ExternalTransactionId { get; set; }

		/// <summary>
		/// The wallet balance the caller passes in at payment time, stored next to Sum.
		/// </summary>
		public decimal BalanceBefore { get; set; }
	}

	public class PayFromBalanceTransactionUnconfirmed : PayFromBalanceTransaction
	{
		protected PayFromBalanceTransactionUnconfirmed()
		{
			IsUnconfirmed = true;
		}

		/// <summary>
		/// Sets through properties the same fields that the base class leaves to its callers, plus
		/// IsUnconfirmed. Because the Wallet is set, Sum counts in GetAccurateBalance while the
		/// transaction is unsent, unless certificateId is set.
		/// </summary>
		public PayFromBalanceTransactionUnconfirmed(Guid orderId, Guest guest, Guid? certificateId, Wallet wallet, decimal sum, decimal balanceBefore, DateTimeOffset createdOn)
		{
			IsUnconfirmed = true;
			OrderId = orderId;
			Guest = guest;
			CertificateId = certificateId;
			Wallet = wallet;
			Sum = sum;
			BalanceBefore = balanceBefore;
			CreatedOn = createdOn;
		}
	}

	public class RefillWalletFromOrderTransaction : Transaction
	{
	}

	public class SendSmsTransaction : Transaction
	{
		public SendSmsTransaction()
		{
		}

		public SendSmsTransaction(Guest guest, string smsText, DateTimeOffset smsDieTime, DateTimeOffset createdOn)
		{
			Guest = guest;
			SmsText = smsText;
			SmsDieTime = smsDieTime;
			CreatedOn = createdOn;
		}

		public string SmsText { get; set; }

		public DateTimeOffset SmsDieTime { get; set; }
	}

	public class SendSmsTransactionUnconfirmed : SendSmsTransaction
	{
		/// <summary>
		/// Has only a parameterless constructor, so callers fill the fields through setters.
		/// </summary>
		public SendSmsTransactionUnconfirmed()
		{
			IsUnconfirmed = true;
		}
	}

	public abstract class GuestCategoryTransaction : Transaction
	{
		protected GuestCategoryTransaction()
		{
		}

		/// <summary>
		/// Set and Remove share these fields and differ only in their type.
		/// </summary>
		protected GuestCategoryTransaction(Guest guest, Guid guestCategoryId, Guid orderId, DateTimeOffset createdOn, string description, Guid? marketingCampaignId, Guid? actionId)
		{
			Guest = guest;
			GuestCategoryId = guestCategoryId;
			OrderId = orderId;
			CreatedOn = createdOn;
			Description = description;
			MarketingCampaignId = marketingCampaignId;
			ActionId = actionId;
		}

		public Guid GuestCategoryId { get; set; }
	}

	public class SetGuestCategoryTransaction : GuestCategoryTransaction
	{
		protected SetGuestCategoryTransaction()
		{
		}

		public SetGuestCategoryTransaction(Guest guest, Guid guestCategoryId, Guid orderId, DateTimeOffset createdOn, string description, Guid? marketingCampaignId, Guid? actionId)
			: base(guest, guestCategoryId, orderId, createdOn, description, marketingCampaignId, actionId)
		{
		}
	}

	public class RemoveGuestCategoryTransaction : GuestCategoryTransaction
	{
		protected RemoveGuestCategoryTransaction()
		{
		}

		public RemoveGuestCategoryTransaction(Guest guest, Guid guestCategoryId, Guid orderId, DateTimeOffset createdOn, string description, Guid? marketingCampaignId, Guid? actionId)
			: base(guest, guestCategoryId, orderId, createdOn, description, marketingCampaignId, actionId)
		{
		}
	}

	public class ChangeCounterValueTransaction : Transaction
	{
		protected ChangeCounterValueTransaction()
		{
		}

		public ChangeCounterValueTransaction(Guest guest, Guid orderId, Guid counterMetricId, decimal valueDiff, DateTimeOffset createdOn)
		{
			Guest = guest;
			OrderId = orderId;
			CounterMetricId = counterMetricId;
			ValueDiff = valueDiff;
			CreatedOn = createdOn;
		}

		public Guid CounterMetricId { get; set; }

		/// <summary>
		/// Holds a change to the counter, not its new value.
		/// </summary>
		public decimal ValueDiff { get; set; }
	}

	public abstract class CouponTransaction : Transaction
	{
		protected CouponTransaction()
		{
		}

		/// <summary>
		/// Keeps only the coupon's Id, so coupon must be non-null here.
		/// </summary>
		protected CouponTransaction(Coupon.Coupon coupon, Guid orderId, Guest guest, DateTimeOffset createdOn)
		{
			CouponId = coupon.Id;
			OrderId = orderId;
			Guest = guest;
			CreatedOn = createdOn;
		}

		public Guid CouponId { get; set; }
	}

	public class CouponActivationTransaction : CouponTransaction
	{
		protected CouponActivationTransaction()
		{
		}

		public CouponActivationTransaction(Coupon.Coupon coupon, Guid orderId, Guest guest, DateTimeOffset createdOn)
			: base(coupon, orderId, guest, createdOn)
		{
		}
	}

	public class CouponDeactivationTransaction : CouponTransaction
	{
		protected CouponDeactivationTransaction()
		{
		}

		public CouponDeactivationTransaction(Coupon.Coupon coupon, Guid orderId, Guest guest, DateTimeOffset createdOn)
			: base(coupon, orderId, guest, createdOn)
		{
		}
	}
}
