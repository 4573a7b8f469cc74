// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): what the engine computes from.
using System;
using System.Collections.Generic;
using System.Linq;
using jalneLio.Common.Logging;
using LoyaltyProgramEngine.Actions.Payment;
using LoyaltyProgramEngine.Context.Counter;
using LoyaltyProgramEngine.Context.OperatorInterfaces;

namespace LoyaltyProgramEngine.Context
{
	public class LoyaltyEngineContext
	{
		public LoyaltyEngineContext(
			IMagnetCardOperator magnetCardOperator,
			IWalletOperator walletOperator,
			ITransactionsOperator transactionsOperator,
			ICounterOperator<CounterMetric, decimal> guestCounterOperator,
			ICounterOperator<Guid, decimal> guestLoyaltyCounterOperator,
			ICounterOperator<CounterMetric, decimal> userWalletCounterOperator,
			ISet<Guid> activatedManualConditions,
			Organization organization,
			Order order,
			IList<ActionConditionsBinding> bindings,
			IList<ActionConditionsBinding> heldManualCheckBindings,
			ILog log,
			ILog traceLog,
			ISet<Coupon> coupons,
			Guest guest,
			Delivery delivery,
			ISet<Guid> applicableMarketingCampaignIds,
			ChequeGenerationMode chequeGenerationMode,
			DiscountsMode discountsMode,
			Func<OfflineStatus> getOfflineStatus,
			Certificate certificate,
			Guest referrer,
			ILoyaltyEnginePrintService printService,
			Action<string> logFailedPayment,
			bool isLoyaltyTraceEnabled)
		{
			WalletOperator = walletOperator;
			ActivatedManualConditions = activatedManualConditions ?? new HashSet<Guid>();
			Organization = organization;
			Order = order;
			Bindings = bindings ?? new List<ActionConditionsBinding>();
			HeldManualCheckBindings = heldManualCheckBindings ?? new List<ActionConditionsBinding>();
			Log = log;
			TraceLog = traceLog;
			Coupons = coupons ?? new HashSet<Coupon>();
			Guest = guest;
			ApplicableMarketingCampaignIds = applicableMarketingCampaignIds ?? new HashSet<Guid>();
			ChequeGenerationMode = chequeGenerationMode;
			DiscountsMode = discountsMode;
			GetOfflineStatus = getOfflineStatus;
			Certificate = certificate;
			PrintService = printService;
			LogFailedPayment = logFailedPayment ?? (_ => { });
			IsLoyaltyTraceEnabled = isLoyaltyTraceEnabled;
			OrderItems = order.Items.SelectMany(LoyaltyOrderItem.Split).ToList();
		}

		public IWalletOperator WalletOperator { get; }
		public ISet<Guid> ActivatedManualConditions { get; }
		public Organization Organization { get; }
		public Order Order { get; }
		public IList<ActionConditionsBinding> Bindings { get; }
		public IList<ActionConditionsBinding> HeldManualCheckBindings { get; }
		public ILog Log { get; }
		public ILog TraceLog { get; }
		public ISet<Coupon> Coupons { get; }
		public Guest Guest { get; }
		public ISet<Guid> ApplicableMarketingCampaignIds { get; }
		public ChequeGenerationMode ChequeGenerationMode { get; }
		public DiscountsMode DiscountsMode { get; }
		public Func<OfflineStatus> GetOfflineStatus { get; }
		public Certificate Certificate { get; }
		public ILoyaltyEnginePrintService PrintService { get; }
		public Action<string> LogFailedPayment { get; }
		public bool IsLoyaltyTraceEnabled { get; }

		// Позиции заказа, разбитые на единицы (по одной штуке, остаток дробного количества — отдельной единицей).
		public IList<LoyaltyOrderItem> OrderItems { get; }
	}

	[Flags]
	public enum DiscountsMode
	{
		None = 0,
		Update = 1,
		ProcessUnconfirmed = 2,
		IgnoreDiscounts = 4,
		PreserveOnRepricing = 8,
		ManualActionsAllowed = 16,
		DiscountSettingsDietTicketDishDiscountsOnly = 32
	}

	public enum ChequeGenerationMode
	{
		Undefined,
		WithBill,
		PrePayment,
		PaidFromBonus
	}

	public enum AuthType
	{
		NotSpecified,
		Phone,
		Email,
		Card,
		Vk,
		Facebook,
		Odnoklassniki
	}

	public enum Sex
	{
		NotSpecified,
		Male,
		Female
	}

	public enum DeliveryType
	{
		Courier,
		Client
	}

	public enum ProgramType
	{
		BonusProgram,
		Gifts,
		Combined,
		Certificate
	}

	public enum BalanceSourceType
	{
		UserWallet,
		Certificate
	}

	public class Organization
	{
		// currency: the organization's currency (Resto.Framework.Common.Currency.ICurrency); the engine counts in MinimumDenomination.
		public Organization(string name, object currency, decimal minimumDenomination)
		{
			Name = name;
			MinimumDenomination = minimumDenomination;
		}

		public string Name { get; }
		public decimal MinimumDenomination { get; }
	}

	public class Order
	{
		public Order(Guid id, AuthType authType, string authCredential, IList<OrderItem> items, DateTime openTime, DateTime? closeTime,
			decimal sum, string pointOfSaleGroupName)
		{
			Id = id;
			AuthType = authType;
			AuthCredential = authCredential;
			Items = items ?? new List<OrderItem>();
			OpenTime = openTime;
			CloseTime = closeTime;
			Sum = sum;
			PointOfSaleGroupName = pointOfSaleGroupName;
		}

		public Guid Id { get; }
		public AuthType AuthType { get; }
		public string AuthCredential { get; }
		public IList<OrderItem> Items { get; }
		public DateTime OpenTime { get; }
		public DateTime? CloseTime { get; }
		public decimal Sum { get; }
		public string PointOfSaleGroupName { get; }
	}

	public class OrderItem
	{
		public OrderItem(OrderItemType itemType, Guid id, Guid? parentId, ComboItemInformation comboInformation, string productCode,
			string productName, string productCategory, string size, decimal amount, decimal sum, string comment, DateTime? printTime,
			decimal? sumAfterAllDiscounts, decimal sumPaidByBonuses)
		{
			ItemType = itemType;
			Id = id;
			ParentId = parentId;
			ComboInformation = comboInformation;
			ProductCode = productCode;
			ProductName = productName;
			ProductCategory = productCategory;
			Size = size;
			Amount = amount;
			Sum = sum;
			Comment = comment;
			PrintTime = printTime;
			SumAfterAllDiscounts = sumAfterAllDiscounts ?? sum;
			SumPaidByBonuses = sumPaidByBonuses;
		}

		public OrderItemType ItemType { get; }
		public Guid Id { get; }
		public Guid? ParentId { get; }
		public ComboItemInformation ComboInformation { get; }
		public string ProductCode { get; }
		public string ProductName { get; }
		public string ProductCategory { get; }
		public string Size { get; }
		public decimal Amount { get; }
		public decimal Sum { get; }
		public string Comment { get; }
		public DateTime? PrintTime { get; }
		public decimal SumAfterAllDiscounts { get; }
		public decimal SumPaidByBonuses { get; }

		public enum OrderItemType
		{
			Product,
			Compound,
			Dish,
			Modifier
		}

		public class ComboItemInformation
		{
			public ComboItemInformation(Guid comboId, Guid comboSourceId, Guid groupId)
			{
				ComboId = comboId;
				ComboSourceId = comboSourceId;
				GroupId = groupId;
			}

			public Guid ComboId { get; }
			public Guid ComboSourceId { get; }
			public Guid GroupId { get; }
		}
	}

	public class LoyaltyOrderItem
	{
		private LoyaltyOrderItem(OrderItem sourceItem, decimal amount)
		{
			SourceItem = sourceItem;
			Amount = amount;
		}

		public OrderItem SourceItem { get; }
		public Guid SourceItemId => SourceItem.Id;
		public OrderItem.ComboItemInformation ComboInformation => SourceItem.ComboInformation;
		public decimal Amount { get; }
		public decimal Sum => SourceItem.Sum * Amount / SourceItem.Amount;
		public decimal SumToPay => (SourceItem.SumAfterAllDiscounts - SourceItem.SumPaidByBonuses) * Amount / SourceItem.Amount;

		public static IEnumerable<LoyaltyOrderItem> Split(OrderItem item)
		{
			if (item.Amount <= 0)
				yield break;
			var whole = decimal.Floor(item.Amount);
			for (var i = 0; i < whole; i++)
				yield return new LoyaltyOrderItem(item, 1);
			if (item.Amount > whole)
				yield return new LoyaltyOrderItem(item, item.Amount - whole);
		}
	}

	public class Guest
	{
		public Guest(Guid id, Guid? referrerId, string name, string lastName, Sex sex, DateTime? birthday, DateTime? lastProcessedOrderDate,
			IList<GuestCategory> categories, DateTime? registeredDate, DateTime? firstOrderDate)
		{
			Id = id;
			ReferrerId = referrerId;
			Name = name;
			LastName = lastName;
			Sex = sex;
			Birthday = birthday;
			LastProcessedOrderDate = lastProcessedOrderDate;
			Categories = categories ?? new List<GuestCategory>();
			RegisteredDate = registeredDate;
			FirstOrderDate = firstOrderDate;
		}

		public Guid Id { get; }
		public Guid? ReferrerId { get; }
		public string Name { get; }
		public string LastName { get; }
		public Sex Sex { get; }
		public DateTime? Birthday { get; }
		public DateTime? LastProcessedOrderDate { get; }
		public IList<GuestCategory> Categories { get; }
		public DateTime? RegisteredDate { get; }
		public DateTime? FirstOrderDate { get; }
	}

	public class GuestCategory
	{
		public GuestCategory(Guid id, string name)
		{
			Id = id;
			Name = name;
		}

		public Guid Id { get; }
		public string Name { get; }
	}

	public class Coupon
	{
		public Coupon(string number, Guid seriesId)
		{
			Number = number;
			SeriesId = seriesId;
		}

		public string Number { get; }
		public Guid SeriesId { get; }
	}

	public class Certificate
	{
		public Certificate(Guid id, string number, Guid? seriesId)
		{
			Id = id;
			Number = number;
			SeriesId = seriesId;
		}

		public Guid Id { get; }
		public string Number { get; }
		public Guid? SeriesId { get; }
	}

	public class Delivery
	{
		public DateTime? DeliveryDate { get; set; }
		public DeliveryType DeliveryType { get; set; }
		public string Street { get; set; }
		public string City { get; set; }
		public string Region { get; set; }
		public string SourceKey { get; set; }
		public string MarketingSource { get; set; }
	}

	public class MagnetCard
	{
		public MagnetCard(string track, string number)
		{
			Track = track;
			Number = number;
		}

		public string Track { get; }
		public string Number { get; }
	}

	public class WalletInfo
	{
		public WalletInfo(Guid id, string programName, ProgramType programType, bool isActive)
		{
			Id = id;
			ProgramName = programName;
			ProgramType = programType;
			IsActive = isActive;
		}

		public Guid Id { get; }
		public string ProgramName { get; }
		public ProgramType ProgramType { get; }
		public bool IsActive { get; }
	}

	public interface IPaymentBalanceInfo
	{
		Guid Id { get; }
		WalletInfo Wallet { get; }
		decimal Balance { get; }
		BalanceSourceType BalanceSourceType { get; }
	}

	public class UserWalletInfo : IPaymentBalanceInfo
	{
		public UserWalletInfo(Guid id, WalletInfo wallet, decimal balance)
		{
			Id = id;
			Wallet = wallet;
			Balance = balance;
		}

		public Guid Id { get; }
		public WalletInfo Wallet { get; }
		public decimal Balance { get; }
		public BalanceSourceType BalanceSourceType => BalanceSourceType.UserWallet;
	}

	public class CertificateInfo : IPaymentBalanceInfo
	{
		public CertificateInfo(Guid id, WalletInfo wallet, decimal balance)
		{
			Id = id;
			Wallet = wallet;
			Balance = balance;
		}

		public Guid Id { get; }
		public WalletInfo Wallet { get; }
		public decimal Balance { get; }
		public BalanceSourceType BalanceSourceType => BalanceSourceType.Certificate;
	}
}
