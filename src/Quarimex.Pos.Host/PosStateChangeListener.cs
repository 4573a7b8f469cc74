/*
 * Quartz job listener that restarts the POS service after a job run it is notified of, but only
 * when something has set PosServerState.NeedRestart.
 */
using System.Threading;
using System.Threading.Tasks;
using Quarimex.Pos.Domain;
using midaRex.Pos.Common;
using Quartz;

namespace Quarimex.Pos.Host
{
	public class PosStateChangeListener : IJobListener
	{
		private readonly PosServerState posServerState;
		private readonly IPosUtils posUtils;

		/// <summary>
		/// This name is only exposed here; nothing in this class compares it with the job in the
		/// execution context.
		/// </summary>
		public string ListeningJobName => "getServerCommandsJob";

		/// <summary>
		/// Yields "getServerCommandsJobListener".
		/// </summary>
		public string Name => ListeningJobName + "Listener";

		public PosStateChangeListener(PosServerState posServerState, IPosUtils posUtils)
		{
			this.posServerState = posServerState;
			this.posUtils = posUtils;
		}

		public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = new CancellationToken())
		{
			return Task.CompletedTask;
		}

		public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = new CancellationToken())
		{
			return Task.CompletedTask;
		}

		public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = new CancellationToken())
		{
			if (!posServerState.NeedRestart)
				return Task.CompletedTask;
			// The flag is cleared before the restart starts, so one request leads to one restart;
			// jobException is not checked, so a failed run restarts too.
			posServerState.NeedRestart = false;
			posUtils.PosServiceRestart();
			return Task.CompletedTask;
		}
	}
}
