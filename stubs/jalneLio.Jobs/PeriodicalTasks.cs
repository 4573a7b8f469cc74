// Stand-in for the maker's jalneLio.Jobs library (not served by any registry): the job base and job factory, in the namespace the jobs import, over Quartz.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Logging;
using jalneLio.Jobs;
using Quartz;
using Quartz.Spi;

namespace jalneLio.Common.Hibernate.PeriodicalTasks
{
	public interface ISlimJobExecutionContext
	{
		string JobName { get; }
	}

	public interface IJobExceptionHandler
	{
		void Handle(Exception exception);
	}

	public interface ISuccessStatistics
	{
		void Register(string jobName, bool success);
	}

	public class SuccessStatistics : ISuccessStatistics
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(SuccessStatistics));

		private readonly ConcurrentDictionary<string, int[]> counts = new ConcurrentDictionary<string, int[]>();

		public void Register(string jobName, bool success)
		{
			var jobCounts = counts.GetOrAdd(jobName, _ => new int[2]);
			Interlocked.Increment(ref jobCounts[success ? 0 : 1]);
			Log.DebugFormat("Job {0}: {1} succeeded, {2} failed since start.", jobName, jobCounts[0], jobCounts[1]);
		}
	}

	[DisallowConcurrentExecution]
	public abstract class BaseJob : IJob
	{
		protected readonly ILog Log;
		private ISuccessStatistics statistics;

		protected BaseJob()
		{
			Log = IikoBizLogManager.GetLogger(GetType());
		}

		protected ISessionManager SessionManager { get; private set; }

		internal void Init(ISuccessStatistics jobStatistics, ISessionManager sessionManager)
		{
			statistics = jobStatistics;
			SessionManager = sessionManager;
		}

		public Task Execute(IJobExecutionContext context)
		{
			var run = new JobRun(context.JobDetail.Key.Name, Log);
			try
			{
				ExecuteInternal(run, run);
			}
			catch (Exception ex)
			{
				run.Handle(ex);
			}
			statistics.Register(run.JobName, !run.Failed);
			return Task.CompletedTask;
		}

		protected abstract void ExecuteInternal(ISlimJobExecutionContext context, IJobExceptionHandler exceptionHandler);
	}

	public abstract class BaseJobFactory : IJobFactory
	{
		private readonly ISuccessStatistics jobStatistics;
		private readonly ISessionManager sessionManager;

		// readOnlySessionManager: no job here reads from a read-only replica, so it goes unused.
		protected BaseJobFactory(ISuccessStatistics jobStatistics, ISessionManager sessionManager, ISessionManager readOnlySessionManager)
		{
			this.jobStatistics = jobStatistics;
			this.sessionManager = sessionManager;
		}

		public virtual IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
		{
			var job = (BaseJob)Activator.CreateInstance(bundle.JobDetail.JobType);
			job.Init(jobStatistics, sessionManager);
			return job;
		}

		public void ReturnJob(IJob job)
		{
		}
	}
}
