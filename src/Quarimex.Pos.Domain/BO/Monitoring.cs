using System;
using jalneLio.Common;
using jalneLio.Common.Domain.BO.DB;

namespace Quarimex.Pos.Domain.BO.Monitoring
{
	public enum EventType
	{
		LogWarning = 0,
		LongExecutionTime = 1,
		OfflineStart = 2,
		FailedPayment = 3,
		FrontMonitoring = 4
	}

	// Kept until PosMonitoringService sends it to the main server; Data is the event body's JSON.
	public class MonitoringEvent : Entity
	{
		protected MonitoringEvent()
		{
		}

		public MonitoringEvent(EventType eventType, string data)
		{
			EventType = eventType;
			Data = data;
			Date = SystemTime.Now;
		}

		public EventType EventType { get; set; }

		public DateTime Date { get; set; }

		public string Data { get; set; }
	}

	public class LogWarningEvent
	{
		public string Message { get; set; }
	}

	public class LongExecutionTimeEvent
	{
		public string Method { get; set; }

		public long ExecutionTime { get; set; }
	}
}

namespace Quarimex.Pos.Domain.BO.ExchangeState
{
	public abstract class ExchangeState : Entity
	{
	}

	public class SettingsExchangeState : ExchangeState
	{
		public DateTime? LastExchangeDate { get; set; }

		public DateTime? LastFailDate { get; set; }

		public bool IsProblemProcessingRequest { get; set; }
	}
}

namespace Quarimex.Pos.Domain.BO.Counter
{
	public enum CounterMetric
	{
		OrdersNum = 0,
		OrdersPrice = 1,
		RefundNum = 2,
		RefundPrice = 3
	}

	public enum CounterPeriod
	{
		Day = 0,
		Week = 1,
		Month = 2,
		Year = 3,
		Max = 4
	}

	// A counter's value for a guest or a user wallet (ParentId) as the main server computed it.
	public class Counter : Entity
	{
		public Guid ParentId { get; set; }

		public CounterMetric Metric { get; set; }

		public CounterPeriod Period { get; set; }

		public decimal Value { get; set; }
	}

	// The value of a loyalty counter (the engine's counter metric id) of a guest.
	public class GuestLoyaltyCounter : Entity
	{
		public Guid GuestId { get; set; }

		public Guid CounterId { get; set; }

		public decimal Value { get; set; }
	}
}
