// Stand-in for the maker's iikoBiz.Common.Win library (not served by any registry): a service whose start can be cancelled by a stop.
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace iikoBiz.Common.Win
{
	public abstract class ServiceWithStartCancellation : ServiceBase
	{
		private Task startTask = Task.CompletedTask;

		protected CancellationTokenSource CancellationToken { get; } = new CancellationTokenSource();

		protected abstract void StartServices();

		protected abstract void StopServices();

		protected virtual void HandlePowerEvent(PowerBroadcastStatus powerStatus)
		{
		}

		protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
			HandlePowerEvent(powerStatus);
			return base.OnPowerEvent(powerStatus);
		}

		// the service control manager wants OnStart to return soon: start in the background
		protected override void OnStart(string[] args) => startTask = Task.Run(StartServices);

		// a stop during the start cancels the start first
		protected override void OnStop()
		{
			if (!startTask.IsCompleted)
			{
				CancellationToken.Cancel();
				startTask.Wait();
			}
			StopServices();
		}

		internal void RunInConsole(ManualResetEventSlim stopRequested)
		{
			OnStart(null);
			stopRequested.Wait();
			OnStop();
		}
	}
}
