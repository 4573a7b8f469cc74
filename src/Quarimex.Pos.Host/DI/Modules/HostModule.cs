/*
 * Registers the host's services with Autofac. The set covers database helpers, the loyalty and
 * print services, the POS controller, and the guest, program and configuration services. It also
 * covers synchronization, monitoring, metrics, access tokens, the message-queue listener and time
 * synchronization. The controller is built by hand so that values read from settings at load time
 * can be passed in; most other registrations use SingleInstanceForMainScope.
 */
using System;
using Autofac;
using iikoBiz.Auth.Security;
using jalneLio.Common.Hibernate.DAL;
using jalneLio.Common.Hibernate.PeriodicalTasks;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.TimeSyncer;
using LoyaltyProgramEngine;
using midaRex.Pos.Common;
using midaRex.Pos.Common.Services;
using midaRex.Pos.Synchronization.Metrics;
using midaRex.Pos.Synchronization.Services;
using Quarimex.Pos.Contracts;
using Quarimex.Pos.Host.Extensions;
using Quarimex.Pos.Host.Loyalty;
using RabbitMqClient;

namespace Quarimex.Pos.Host.DI.Modules
{
	public class HostModule : AbstractModule
	{
		protected override void Load(ContainerBuilder builder)
		{
			// Both settings are read once, when the module loads, so a changed value takes effect
			// only after the container is rebuilt.
			var cacheTtl = SettingsProvider.GetTimeSpanValue("OperativeCacheTtl");
			var isLoyaltyTraceEnabled = SettingsProvider.GetBoolValue("IsLoyaltyTraceEnabled");

			// These three registrations have no lifetime call, so Autofac's default applies and
			// every resolve creates a new instance.
			builder.RegisterType<DbVersionRepository>().As<IDbVersionRepository>();
			builder.RegisterType<IndexDefragmentationWorker>().As<IIndexDefragmentationWorker>();
			builder.RegisterType<PosUtils>().As<IPosUtils>();
			builder.RegisterType<OfflineStatusChecker>().SingleInstanceForMainScope().AsSelf();
			builder.RegisterType<LoyaltyEnginePrintService>().SingleInstanceForMainScope().As<ILoyaltyEnginePrintService>();
			// The same trace flag goes to both the loyalty service and the controller, so tracing
			// is switched on or off for both together.
			builder.Register(c => new QuarimexPosLoyaltyService(c.Resolve<ILoyaltyEnginePrintService>(), isLoyaltyTraceEnabled)).SingleInstanceForMainScope().AsSelf();
			// A TTL of zero or less is passed to the controller as null, not as the raw value.
			builder.Register(c => new QuarimexPosController(
					c.Resolve<HibernateSessionManager>(),
					c.Resolve<QuarimexPosLoyaltyService>(),
					c.Resolve<UniformSynchronizeService>(),
					c.Resolve<OfflineStatusChecker>(),
					c.Resolve<IAccessTokenService<IAccessTokenData, IAccessToken>>(),
					cacheTtl > TimeSpan.Zero ? cacheTtl : (TimeSpan?)null,
					c.Resolve<ILoyaltyEnginePrintService>(),
					c.Resolve<PosMonitoringService>(),
					c.Resolve<IExecTimeMetricService>(),
					isLoyaltyTraceEnabled))
				.SingleInstanceForMainScope().As<IQuarimexPosService>();
			builder.RegisterType<QuarimexGuestService>().SingleInstanceForMainScope().As<IQuarimexGuestService>();
			builder.RegisterType<ProgramsService>().SingleInstanceForMainScope().As<IProgramsService>();
			builder.RegisterType<QuarimexPosConfigurationService>().SingleInstanceForMainScope().AsSelf();

			// Registration order does not matter here: Autofac resolves at resolve time, so the
			// controller above can use services registered below it.
			builder.RegisterType<UniformSynchronizeService>().SingleInstanceForMainScope().AsSelf();
			builder.RegisterType<ServerCommandsService>().SingleInstanceForMainScope().AsSelf();
			builder.RegisterType<PosMonitoringService>().SingleInstanceForMainScope().AsSelf();
			builder.RegisterType<ExecTimeMetricService>().SingleInstanceForMainScope().As<IExecTimeMetricService>();

			builder.RegisterType<AccessTokenService>().SingleInstanceForMainScope().As<IAccessTokenService<IAccessTokenData, IAccessToken>>();
			builder.RegisterType<RabbitMqListenerHoster>().SingleInstanceForMainScope().AsSelf();
			builder.RegisterType<PosTimeSynchronizer>().SingleInstanceForMainScope().As<BaseTimeSynchronizer>();
			builder.RegisterType<TimeResynchronizer>().SingleInstanceForMainScope().AsSelf();
		}
	}
}
