/*
 * Storage contracts. IOrderRepository keeps orders apart from NHibernate and comes from
 * IPosRepositoryFactory, while guest and counter lookups take an NHibernate session from the
 * caller.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Counter;

namespace Quarimex.Pos.Domain.Dal
{
	public interface IPosRepositoryFactory
	{
		IOrderRepository GetOrderRepository();
	}

	// The orders live apart from the NHibernate database: the calls take no session.
	public interface IOrderRepository
	{
		PosOrder TryGetById(Guid id);

		PosOrder GetById(Guid id);

		PosOrder Add(PosOrder order);

		void Update(PosOrder order);

		void Remove(PosOrder order);

		PosOrder TryGetLastByNumber(string number);

		bool IsCouponUsedExceptOfSpecificOrder(Guid couponId, Guid orderId);

		IList<PosOrder> GetExpiredOrders(TimeSpan expirationPeriod);

		void BackupAndDeleteDataBase();

		void Initialize();
	}

	public interface IGuestRepository
	{
		Guest GetById(ISession session, Guid id);
	}

	/// <summary>
	/// TValue is the counter value type, and CounterRepository implements this interface with
	/// decimal for any Entity parent.
	/// </summary>
	public interface ICounterRepository<TValue, TParentEntity>
	{
		TParentEntity GetParentEntity(ISession session, Guid id);

		TValue GetCounterValue(ISession session, TParentEntity parentEntity, CounterMetric metric, CounterPeriod period);
	}
}
