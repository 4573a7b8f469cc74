using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;

namespace Quarimex.Pos.Host.Web
{
	/// <summary>
	/// Class for running services with command line parameters, service
	/// or console mode. Just creates instance and run
	/// </summary>
	public class AspNetQuarimexService : BaseQuarimexService
	{
		// timeout for waiting when Autofac will be initialized
		private static readonly TimeSpan InitTimeout = TimeSpan.FromMinutes(10);

		private readonly string[] args;
		private Task builderTask;

		public AspNetQuarimexService(string[] args)
		{
			this.args = args;
		}

		protected override Version GetAssemblyVersion()
		{
			return typeof(AspNetQuarimexService).Assembly.GetName().Version;
		}
		
		[SuppressMessage("ReSharper", "AsyncConverter.AsyncWait")]
		protected override ILifetimeScope CallBeforeInit(CancellationTokenSource cancellationTokenSource)
		{
			Log.Debug("Start Asp.Net core services...");
			// The web host runs on a pool thread, so this method can return the Autofac scope as
			// soon as Startup signals InitFinished.
			builderTask = Task.Run(
				async () =>
				{
					try
					{
						var webHost = WebHost
							.CreateDefaultBuilder(args)
							.UseKestrel()
							.UseUrls("http://*:7001")
							.UseStartup<Startup>()
							.CaptureStartupErrors(false)
							.UseSetting("detailedErrors", "true")
							.Build();
						await webHost.RunAsync(cancellationTokenSource.Token);
					}
					catch (OperationCanceledException)
					{
						// The exit code is 0 only when the token was cancelled on purpose; any
						// other cancellation exits with 1.
						if(!cancellationTokenSource.IsCancellationRequested)
							Environment.Exit(1);
						Environment.Exit(0);
					}
					catch (Exception e)
					{
						Log.Error("Unhandled Asp.Net core service exception", e);
						Environment.Exit(1);
					}
					
				}, cancellationTokenSource.Token);
			
			// Waits up to InitTimeout (10 minutes) for Startup. On timeout the host is cancelled
			// and the process exits with code 1.
			if (!Startup.InitFinished.Wait(InitTimeout))
			{
				Log.Error($"InitFinished {InitTimeout} timeout expired");
				cancellationTokenSource.Cancel();
				Environment.Exit(1);
				return null;
			}

			return Startup.Scope;
		}

		protected override void CallAfterInit(CancellationTokenSource cancellationTokenSource)
		{
			
		}

		// the web host ends on the cancellation: wait until it has stopped (port 7001 free) before the process ends
		protected override void StopServices()
		{
			base.StopServices();
			CancellationToken.Cancel();
			if (builderTask != null)
				Task.WaitAny(builderTask);
		}
	}
}
