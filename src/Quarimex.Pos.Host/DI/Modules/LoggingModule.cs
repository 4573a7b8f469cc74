/*
 * Registers logging with Autofac: a log4net-backed ILogManager and a CombinedLogManager, each
 * shared within the main scope, plus an open generic mapping so any ILogger<T> resolves to
 * LoggerWrapper<T>.
 */
using Autofac;
using Quarimex.Pos.Host.Extensions;
using midaRex.Pos.Common.DI.Modules;
using jalneLio.Common.Logging;
using jalneLio.Common.Logging.Log4Net;
using Quarimex.Pos.Host.Web;
using Microsoft.Extensions.Logging;

namespace Quarimex.Pos.Host.DI.Modules
{
    public class LoggingModule : AbstractModule
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Log4NetLogManagerWrapper>().SingleInstanceForMainScope().As<ILogManager>();
            builder.RegisterType<CombinedLogManager>().SingleInstanceForMainScope().AsSelf();
            builder.RegisterGeneric(typeof(LoggerWrapper<>)).As(typeof(ILogger<>));
        }
    }
}
