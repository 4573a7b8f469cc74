/*
 * Small host-side contracts. They are an offline status check over a session, an order-dependent
 * cache that can drop one order's entry or everything, a lookup of the organization settings
 * singleton in the session, and the processor that applies loyalty operations to an order.
 */
using System.Collections.Generic;
using jalneLio.Common.Hibernate;
using LoyaltyProgramEngine.Actions.Payment;
using LoyaltyProgramEngine.Operations;
using NHibernate;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain.BO;

namespace Quarimex.Pos.Host
{
	public interface IOfflineStatusChecker
	{
		OfflineStatus GetOfflineStatus(ISession session);
	}

	internal interface IOrderDependentCache
	{
		void Remove(IOrderDependentPosCacheRequest request);

		void Reset();
	}

	public static class OrganizationSettingsManager
	{
		public static OrganizationSettings TryGetSettings(ISession session) => session.TryGetSingleton<OrganizationSettings>();
	}
}

namespace Quarimex.Pos.Host.Loyalty
{
	internal interface IDiscountOperationProcessor
	{
		/// <summary>
		/// The flag is handed to the processor as is; it mirrors ClearUnconfirmedTransactions'
		/// choice of whether pay-from-balance transactions are deleted.
		/// </summary>
		void ProcessOperations(PosOrder order, List<BaseOperation> operations, bool deletePayFromBalanceTransactions);
	}
}
