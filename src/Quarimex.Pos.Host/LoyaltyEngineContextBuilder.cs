/*
 * Builds a LoyaltyEngineContext for one POS order from a database session and the settings passed
 * at construction. The constructor stores the dependencies, loads the organization settings and
 * creates the session-bound operators. Order must then be set, which also captures its guest id,
 * before Get is called. Get reads the bindings for the order's open date and loads the guest and
 * its referrer. It converts the coupon and the certificate, then passes them to the engine context
 * along with the stored operators, loggers and callbacks. Offline status and failed-payment
 * logging are passed as lambdas, so they run only when the engine calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Certificate;
using Quarimex.Pos.Host.Converter;
using midaRex.Pos.Synchronization.Services;
using jalneLio.Common;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Logging;
using LoyaltyProgramEngine;
using LoyaltyProgramEngine.Context;
using NHibernate;
using Resto.Framework.Common;
using Certificate = LoyaltyProgramEngine.Context.Certificate;
using ChequeGenerationMode = Quarimex.Pos.Contracts.Data.ChequeGenerationMode;
using DiscountsMode = LoyaltyProgramEngine.Context.DiscountsMode;

namespace Quarimex.Pos.Host
{
	internal class LoyaltyEngineContextBuilder
	{
		public LoyaltyEngineContextBuilder(
			ISession session,
			IOfflineStatusChecker offlineStatusChecker,
			ChequeGenerationMode chequeGenerationMode,
			Guid[] applicableMarketingCampaignIds,
			DiscountsMode discountsMode,
			ISet<Guid> activatedManualConditions,
            ILoyaltyEnginePrintService loyaltyEnginePrintService,
            PosMonitoringService posMonitoringService,
			bool isLoyaltyTraceEnabled)
		{
			this.session = session;
			this.offlineStatusChecker = offlineStatusChecker;
			this.chequeGenerationMode = chequeGenerationMode;
            this.loyaltyEnginePrintService = loyaltyEnginePrintService;
			// Null campaign ids and manual conditions become empty collections, so Get never
			// passes null for either.
			this.applicableMarketingCampaignIds = applicableMarketingCampaignIds ?? new Guid[0];
			this.activatedManualConditions = activatedManualConditions ?? new HashSet<Guid>();
			this.posMonitoringService = posMonitoringService;
			this.isLoyaltyTraceEnabled = isLoyaltyTraceEnabled;

			// The settings are read once here and reused by every Get call on this builder.
			organizationSettings = session.GetSingleton<OrganizationSettings>();
			walletOperator = new QuarimexPosWalletOperator(session);
			transactionsOperator = new QuarimexPosTransactionsOperator(session);
			guestCounterOperator = new QuarimexPosGuestCounterOperator(session);
			guestLoyaltyCounterOperator = new QuarimexPosGuestLoyaltyCounterOperator(session);
			userWalletCounterOperator = new QuarimexPosUserWalletCounterOperator(session);
			magnetCardOperator = new QuarimexPosMagnetCardOperator(session);

		    DiscountsMode = discountsMode;
		}

	    public PosOrder Order
		{
			private get { return order; }
			// Assigning an order also records its guest id, so the value must be non-null because
			// GuestId is read immediately.
			set
			{
				order = value;
				guestId = order.GuestId;
			}
		}

		public DiscountsMode DiscountsMode { get; set; }

		public virtual ISet<Guid> ActivatedManualConditions { get { return activatedManualConditions; } }

		public LoyaltyEngineContext Get()
		{
			// Callers must assign Order first, since every later step reads it.
			if (Order == null)
				throw new InvalidOperationException("Order must be initialized before calling to Get()");

			// Bindings are selected by the date part of the order's open time, and their
			// OnCloseCheck and InAir sections are passed to the context separately.
			var bindings = PosToEngineConverter.GetBindings(session, order.OpenTime.Date);

			// With no guest id on the order, the guest and the referrer below both stay null.
			var guest = guestId == null ? null : Repositories.Guest.GetById(session, guestId.Value);


			var heldManualCheckActionConditionBindings = bindings[Section.InAir];

			// Arguments are positional and must follow the context constructor's order. The
			// referrer is loaded only when a guest exists and has a ReferrerId.
			return new LoyaltyEngineContext(
				magnetCardOperator,
				walletOperator,
				transactionsOperator,
				guestCounterOperator,
				guestLoyaltyCounterOperator,
				userWalletCounterOperator,
				activatedManualConditions,
				PosToEngineConverter.ConvertOrganization(organizationSettings),
				PosToEngineConverter.ConvertOrder(Order),
				bindings[Section.OnCloseCheck],
				heldManualCheckActionConditionBindings,
				Log,
				LoyaltyTraceLog,
				ConvertCoupons(),
				guest == null ? null : PosToEngineConverter.ConvertGuest(session, guest),
				PosToEngineConverter.GetDelivery(Order),
			    applicableMarketingCampaignIds?.ToHashSet(),
				PosToEngineConverter.ConvertChequeGenerationMode(chequeGenerationMode),
				DiscountsMode,
				() => offlineStatusChecker.GetOfflineStatus(session),
				ConvertCertificate(),
				guest != null && guest.ReferrerId != null ? PosToEngineConverter.ConvertGuest(session, Repositories.Guest.GetById(session, guest.ReferrerId.Value)) : null,
			    loyaltyEnginePrintService,
				reason => posMonitoringService.LogFailedPayment(reason),
				isLoyaltyTraceEnabled);
		}

		/// <summary>
		/// Returns null when the order has no certificate. Otherwise it keeps the id, the number
		/// and the series id, which is null when the certificate has no series.
		/// </summary>
		private Certificate ConvertCertificate()
		{
			if (Order.CertificateId == null)
				return null;

			var certificate = Repositories.Certificate.GetById(session, Order.CertificateId.Value);
			return new Certificate(certificate.Id, certificate.Number, certificate.Series?.Id);
		}

		/// <summary>
		/// The result holds at most one coupon and is empty when the order has no coupon id.
		/// </summary>
		public virtual HashSet<Coupon> ConvertCoupons()
		{
			var coupons = new HashSet<Coupon>();
			if (!Order.CouponId.HasValue)
				return coupons;

            var coupon = Repositories.Coupon.GetById(session, Order.CouponId.Value);
			coupons.Add(new Coupon(coupon.Number, coupon.Series.Id));
			return coupons;
		}

		private readonly ISession session;
		private readonly IOfflineStatusChecker offlineStatusChecker;
		private readonly PosMonitoringService posMonitoringService;
		/// <summary>
		/// Copied from the order whenever Order is set, and used by Get to load the guest.
		/// </summary>
		private Guid? guestId;
		private PosOrder order;
		private readonly ChequeGenerationMode chequeGenerationMode;
		private readonly ILoyaltyEnginePrintService loyaltyEnginePrintService;
		private readonly Guid[] applicableMarketingCampaignIds;
		private readonly OrganizationSettings organizationSettings;
		private readonly QuarimexPosWalletOperator walletOperator;
		private readonly QuarimexPosTransactionsOperator transactionsOperator;
		private readonly QuarimexPosGuestCounterOperator guestCounterOperator;
		private readonly QuarimexPosGuestLoyaltyCounterOperator guestLoyaltyCounterOperator;
		private readonly QuarimexPosUserWalletCounterOperator userWalletCounterOperator;
		private readonly QuarimexPosMagnetCardOperator magnetCardOperator;
		private readonly ISet<Guid> activatedManualConditions;
		private readonly bool isLoyaltyTraceEnabled;

		/// <summary>
		/// Static loggers shared by all builders, one for the engine and one for loyalty trace
		/// output.
		/// </summary>
		private static readonly ILog Log = IikoBizLogManager.GetLogger("LoyaltyProgramEngine");
		private static readonly ILog LoyaltyTraceLog = IikoBizLogManager.GetLogger("LoyaltyTrace");
	}
}
