// Stand-in for the maker's jalneLio.Base.Configuration.Quartz library (not served by any registry): the Quartz scheduler host and the job templates it schedules.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using jalneLio.Common.Logging;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz.Spi;

namespace jalneLio.Base.Configuration.Quartz
{
	// Schedule: an interval ("00:05:00") or a Quartz cron expression ("0 0 3 * * ?"); empty means the job is off.
	public class JobTemplate
	{
		public JobTemplate(string name, Type jobType, string schedule)
		{
			Name = name;
			JobType = jobType;
			Schedule = schedule;
		}

		public string Name { get; }

		public Type JobType { get; }

		public string Schedule { get; }
	}

	public interface ISchedulerHost
	{
		void Start(Func<(IJobListener listener, string jobName)> getListener);

		void Stop();
	}

	public class SchedulerHost : ISchedulerHost
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(SchedulerHost));

		private readonly IJobFactory jobFactory;
		private readonly IEnumerable<JobTemplate> templates;
		private IScheduler scheduler;

		public SchedulerHost(IJobFactory jobFactory, IEnumerable<JobTemplate> templates)
		{
			this.jobFactory = jobFactory;
			this.templates = templates;
		}

		public void Start(Func<(IJobListener listener, string jobName)> getListener)
		{
			var properties = new NameValueCollection { ["quartz.scheduler.instanceName"] = "PosScheduler" };
			scheduler = new StdSchedulerFactory(properties).GetScheduler().GetAwaiter().GetResult();
			scheduler.JobFactory = jobFactory;

			var (listener, jobName) = getListener();
			scheduler.ListenerManager.AddJobListener(listener, KeyMatcher<JobKey>.KeyEquals(new JobKey(jobName)));

			foreach (var template in templates)
			{
				if (string.IsNullOrWhiteSpace(template.Schedule))
				{
					Log.Info($"Job {template.Name} has no schedule and is not started.");
					continue;
				}
				var job = JobBuilder.Create(template.JobType).WithIdentity(template.Name).Build();
				scheduler.ScheduleJob(job, CreateTrigger(template)).GetAwaiter().GetResult();
				Log.Info($"Job {template.Name} scheduled: {template.Schedule}.");
			}

			scheduler.Start().GetAwaiter().GetResult();
		}

		private static ITrigger CreateTrigger(JobTemplate template)
		{
			var trigger = TriggerBuilder.Create().WithIdentity(template.Name + "Trigger");
			if (TimeSpan.TryParse(template.Schedule, CultureInfo.InvariantCulture, out var interval))
			{
				return trigger.StartNow().WithSimpleSchedule(s => s.WithInterval(interval).RepeatForever()).Build();
			}
			if (!CronExpression.IsValidExpression(template.Schedule))
			{
				throw new FormatException($"Job {template.Name}: schedule '{template.Schedule}' is neither an interval nor a cron expression.");
			}
			return trigger.WithCronSchedule(template.Schedule).Build();
		}

		public void Stop()
		{
			scheduler?.Shutdown(waitForJobsToComplete: true).GetAwaiter().GetResult();
		}
	}
}
