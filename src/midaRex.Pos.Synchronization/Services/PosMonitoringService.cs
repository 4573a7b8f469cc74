/*
 * Stores monitoring events in the local database and sends them, together with the timing metrics,
 * to the main server. LogOfflineStart and LogFailedPayment save events whose data is serialised to
 * JSON. SendEvents takes the accumulated metrics, then posts stored events oldest first in batches
 * of 500 and deletes each batch after its post. Metrics ride only on the first post. On a
 * MainServerException they go back to the metric service, and events not yet deleted stay stored
 * for the next call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Logging;
using midaRex.Pos.Common;
using midaRex.Pos.Synchronization.Helpers;
using midaRex.Pos.Synchronization.Metrics;
using Newtonsoft.Json;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Monitoring;

namespace midaRex.Pos.Synchronization.Services
{
	public class PosMonitoringService
	{
		private const int BatchSize = 500;
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(PosMonitoringService));

		private readonly ISessionManager sessionManager;
		private readonly PosServerState posServerState;
		private readonly IExecTimeMetricService execTimeMetricService;

		public PosMonitoringService(ISessionManager sessionManager, PosServerState posServerState, IExecTimeMetricService execTimeMetricService)
		{
			this.sessionManager = sessionManager;
			this.posServerState = posServerState;
			this.execTimeMetricService = execTimeMetricService;
		}

		public void LogOfflineStart(DateTime startUtc)
		{
			sessionManager.RunTransacted(session => Repositories.MonitoringEvent.Add(session,
				new MonitoringEvent(EventType.OfflineStart, JsonConvert.SerializeObject(new { StartUtc = startUtc }))));
		}

		public void LogFailedPayment(string reason)
		{
			Log.Warn("Payment from balances failed: " + reason);
			// the engine calls this inside the request's transaction: the event is written after it
			Task.Run(() => sessionManager.RunTransacted(session => Repositories.MonitoringEvent.Add(session,
				new MonitoringEvent(EventType.FailedPayment, JsonConvert.SerializeObject(new { Reason = reason })))));
		}

		public void SendEvents()
		{
			// In standalone mode nothing is taken, so metrics keep accumulating in the metric
			// service.
			if (posServerState.IsStandaloneMode)
				return;
			var metrics = execTimeMetricService.TakeMetrics();
			var settings = sessionManager.CallTransacted(session => session.TryGetSingleton<PosSettings>());
			try
			{
				while (true)
				{
					var events = sessionManager.CallTransacted(session => Repositories.MonitoringEvent.GetAll(session)
						.OrderBy(e => e.Date).Take(BatchSize).ToList());
					// A first pass with no events but some metrics still posts the metrics once.
					if (events.Count == 0 && metrics.Count == 0)
						return;
					MainServerClient.Post(settings, "api/pos/monitoring", new
					{
						Events = events.Select(e => new { e.Id, Type = e.EventType.ToString(), e.Date, e.Data }),
						Metrics = metrics
					});
					sessionManager.RunTransacted(session => events.ForEach(e => Repositories.MonitoringEvent.Remove(session, e)));
					Log.DebugFormat("{0} monitoring event(s) and {1} metric(s) sent to the main server", events.Count, metrics.Count);
					// A batch of fewer than 500 means the table is drained. A full batch may have
					// more behind it, so the loop runs again.
					if (events.Count < BatchSize)
						return;
					// The metrics went with the first post. Clearing them stops a second send, and
					// a later restore then adds nothing.
					metrics.Clear();
				}
			}
			catch (MainServerException ex)
			{
				execTimeMetricService.RestoreMetrics(metrics);
				Log.Warn("Monitoring events were not sent: " + ex.Message);
			}
		}
	}
}
