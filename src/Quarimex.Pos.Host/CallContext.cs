/*
 * CallContext holds an NHibernate session and loads OrganizationSettings from it on first access,
 * not at construction. DisposableLock enters a monitor in its constructor and leaves it in
 * Dispose, so a using block holds the lock.
 */
using System;
using System.Threading;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Host.Properties;
using jalneLio.Common;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Logging;
using NHibernate;

namespace Quarimex.Pos.Host
{
    public sealed class CallContext
    {
        private readonly Lazy<OrganizationSettings> organizationSettingsHolder;

        public ISession Session { get; set; }
        public OrganizationSettings OrganizationSettings => organizationSettingsHolder.Value;

        /// <summary>
        /// Creating through this factory rejects a null session before the lazy loader can capture
        /// it.
        /// </summary>
        public static CallContext Create(ISession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            return new CallContext(session);
        }

        private CallContext(ISession session)
        {
            Session = session;
            // The lambda reads the Session property when first evaluated, so a session assigned
            // before the first access is the one queried. Under PublicationOnly, concurrent first
            // reads may each run the query, and the first result published wins.
            organizationSettingsHolder = new Lazy<OrganizationSettings>(() => Session.GetSingleton<OrganizationSettings>(), LazyThreadSafetyMode.PublicationOnly);
        }
    }

    public class DisposableLock: IDisposable
    {
        private readonly object lockObject;

        public DisposableLock(object lockObject)
        {
            this.lockObject = lockObject;
            Monitor.Enter(lockObject);
        }

        public void Dispose()
        {
            // When the current thread does not hold the lock, as on a second Dispose, this check
            // makes Dispose do nothing rather than throw.
            if (Monitor.IsEntered(lockObject))
                Monitor.Exit(lockObject);
        }
    }
}
