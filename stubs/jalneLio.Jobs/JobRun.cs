// Stand-in for the maker's jalneLio.Jobs library (not served by any registry): one run of a job, as the job sees it.
using System;
using jalneLio.Common.Hibernate.PeriodicalTasks;
using jalneLio.Common.Logging;

namespace jalneLio.Jobs
{
	public sealed class JobRun : ISlimJobExecutionContext, IJobExceptionHandler
	{
		private readonly ILog log;

		public JobRun(string jobName, ILog log)
		{
			JobName = jobName;
			this.log = log;
		}

		public string JobName { get; }

		public bool Failed { get; private set; }

		public void Handle(Exception exception)
		{
			Failed = true;
			log.Error($"Job {JobName} failed.", exception);
		}
	}
}
