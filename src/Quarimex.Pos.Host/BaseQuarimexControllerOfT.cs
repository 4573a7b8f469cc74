/*
 * Abstract base for controllers that hold a typed service object and can check, through a database
 * session, that the settings they depend on are stored. Derived controllers pass the service and
 * the shared server state to the constructor, then call ValidateSettings before work that needs
 * those settings.
 */
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Host.Properties;
using jalneLio.Common.Exceptions;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Logging;
using NHibernate;

namespace Quarimex.Pos.Host
{
    /// <summary>
    /// General exception, setting validation checks
    /// </summary>
	public abstract class BaseQuarimexController<T>
    {
        private readonly PosServerState posServerState;

        protected BaseQuarimexController(T service, PosServerState posServerState)
        {
            Service = service;
            this.posServerState = posServerState;
        }

        protected static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(BaseQuarimexController<T>));

        public T Service { get; protected set; }

        /// <summary>
        /// Throws a BusinessProcessException with a localized resource message if the singleton
        /// PosSettings record is absent. The organization settings check runs only when the server
        /// is not in standalone mode, so a standalone server does not need to synchronize first.
        /// </summary>
        protected void ValidateSettings(ISession session)
        {
            _ = session.TryGetSingleton<PosSettings>() ??
                throw new BusinessProcessException("PosSettings does not exist. Check your connection settings with POS.",
                    Resources.PosSettingsDoesNotExist);

            if (!posServerState.IsStandaloneMode)
            {
                _ = OrganizationSettingsManager.TryGetSettings(session) ??
                    throw new BusinessProcessException("OrganizationSettings does not exist. You need to run POS synchronization at first.",
                        Resources.SynchronizationIsRequired);
            }
        }
    }
}
