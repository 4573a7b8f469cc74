/*
 * Registers the database layer with Autofac: a vendor factory picked from the "db.type" setting,
 * an NHibernate session manager built over it, a provider that maps session types to that manager,
 * and a database manager used by upgrade checks. GetFactory reads connection settings and builds
 * the LocalDb, MsSql or Sqlite factory. ConfigureNHibernate turns that factory into an NHibernate
 * Configuration with the vendor's connection string, specifics and mapping assembly. The session
 * manager and the database manager each call ConfigureNHibernate separately, so each holds its own
 * Configuration object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Autofac;
using iikoBiz.LocalDb;
using iikoBiz.SQLite;
using midaRex.Pos.Common;
using Quarimex.Pos.Host.Extensions;
using midaRex.Pos.Common.DI.Modules;
using jalneLio.Common;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Hibernate.DAL;
using jalneLio.Common.Enums;
using jalneLio.Common.DBManagement;
using jalneLio.Service.Misc;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Cfg.Loquacious;
using NHibernate.Connection;
using NHibernate.Transaction;
using Quarimex.Pos.Dal.Hibernate.Mappings.Sqlite;
using Quarimex.Pos.Dal.Hibernate.Mappings.MsSql;
using Quarimex.Pos.Upgrades;

namespace Quarimex.Pos.Host.DI.Modules
{
    public class HibernateModule : AbstractModule
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Common stuff
            builder.RegisterType<DatabaseCleaner>().As<IDatabaseCleaner>();

            // GetFactory runs on first resolve and the result is shared within the main scope, so
            // errors in the db settings surface at that point rather than when the module loads.
            builder.Register(c => GetFactory()).SingleInstanceForMainScope().As<IVendorSpecificFactory>();
            builder.RegisterType<UpgradesRegistry>().As<IUpgradesRegistry>();

            // stuff for using in user code
            builder.Register(c => new ReadWriteEntitiesInterceptor(null, null, c.Resolve<ISessionManager>())).AsSelf().InstancePerLifetimeScope().As<IInterceptor>().PropertiesAutowired(PropertyWiringOptions.AllowCircularDependencies);

            // Read once when the module loads, unlike the other settings, which are read at
            // resolve time; this value is passed to the session manager and is separate from the
            // fixed BatchSize of 50 set in ConfigureNHibernate.
            int batchSize = SettingsProvider.GetIntValue("AdoNetBatchSize");
            // Registered under the name "sessionManager" as well as by type, because
            // SessionManagerProvider resolves it by that name.
            builder.Register(c => new HibernateSessionManager(ConfigureNHibernate(c.Resolve<IVendorSpecificFactory>()), c.Resolve<IVendorSpecificFactory>().GetConnectionStringHelper().GetConnectionString(), 0, batchSize))
                .SingleInstanceForMainScope().AsSelf().Named<HibernateSessionManager>("sessionManager").As<ISessionManager>().Named<ISessionManager>("sessionManager").PropertiesAutowired(PropertyWiringOptions.AllowCircularDependencies);


            // Local and Slave both map to the same named singleton, so either session type reaches
            // the same database.
            builder.Register(c => new SessionManagerProvider(new Dictionary<SessionType, ISessionManager>
                {
                    {SessionType.Local, c.ResolveNamed<ISessionManager>("sessionManager")},
                    {SessionType.Slave, c.ResolveNamed<ISessionManager>("sessionManager")}
                }))
                .SingleInstanceForMainScope().AsSelf();

            // stuff for updates checker jobs
            builder.Register(c => new DatabaseManager(ConfigureNHibernate(c.Resolve<IVendorSpecificFactory>()), c.Resolve<IVendorSpecificFactory>(),
                c.Resolve<IUpgradesRegistry>(), c.Resolve<SessionManagerProvider>(), c.Resolve<IDbVersionRepository>())).SingleInstanceForMainScope().As<IDatabaseManager>().AsSelf();
        }

        /// <summary>
        /// ApplySpecifics runs after the connection string, timeout and provider are set, so a
        /// vendor can override them. The isolation level, insert ordering, batch size and
        /// transaction factory are set after it and take precedence over anything the vendor sets.
        /// </summary>
        private static Configuration ConfigureNHibernate(IVendorSpecificFactory vendorSpecificFactory)
        {
            var configuration = new Configuration();

            configuration.DataBaseIntegration(db =>
            {
                db.ConnectionString = vendorSpecificFactory.GetConnectionStringHelper().GetConnectionString();
                // The byte cast limits the timeout to 0–255; in an unchecked context a setting of
                // 300 becomes 44.
                db.Timeout = (byte) SettingsProvider.GetIntValue("db.command_timeout");
                db.ConnectionProvider<DriverConnectionProvider>();
                vendorSpecificFactory.ApplySpecifics(db);

                db.IsolationLevel = IsolationLevel.Serializable;
                db.OrderInserts = true;
                db.BatchSize = 50;
                db.TransactionFactory<AdoNetTransactionFactory>();
            });

            configuration.Cache(cache =>
            {
                cache.UseQueryCache = false;
                cache.UseMinimalPuts = true;
            });

            configuration.SetProperty(NHibernate.Cfg.Environment.UseSecondLevelCache, "false");
            // Chosen by runtime type: only SqliteSpecificFactory gets the Sqlite mappings, and
            // both the LocalDb and the MsSql factories get the MsSql mappings.
            configuration.AddAssembly(vendorSpecificFactory is SqliteSpecificFactory
                ? Assembly.GetAssembly(typeof(PosMappingsSqlite))
                : Assembly.GetAssembly(typeof(PosMappingsMsSql)));

            return configuration;
        }

        private enum AllowedDbTypes
        {
            LocalDb,
            MsSql,
            Sqlite
        }

        private static IVendorSpecificFactory GetFactory()
        {
            AllowedDbTypes dbType = SettingsProvider.GetStringValue("db.type").ToEnum<AllowedDbTypes>();

            // Passed on as isTypicalUserMachine for LocalDb and as isTestEnvironment for Sqlite.
            bool isTestServerOrLocalMachine = SettingsProvider.GetBoolValue("IsTestEnvironment");
            string connectionString = SettingsProvider.GetStringValue("db.connection_string");

            switch (dbType)
            {
                case AllowedDbTypes.LocalDb:
                    return new LocalDbSpecificFactory(
                        connectionString,
                        SettingsProvider.GetStringValue("db.connection_string.master"),
                        memoryLimitMb: SettingsProvider.GetNullableIntValue("db.memoryLimitMb"),
                        liteDbFolderName: SettingsProvider.GetStringValue("db.liteDbFolderName"),
                        isTypicalUserMachine: isTestServerOrLocalMachine,
                        backupTimeoutSeconds: SettingsProvider.GetNullableIntValue("db.backupTimeoutSeconds"),
                        dropDatabaseTimeoutSeconds: SettingsProvider.GetNullableIntValue("db.dropDatabaseTimeoutSeconds"),
                        createDatabaseTimeoutSeconds: SettingsProvider.GetNullableIntValue("db.createDatabaseTimeoutSeconds"),
                        configureTimeoutSeconds: SettingsProvider.GetNullableIntValue("db.configureTimeoutSeconds"),
                        backupMinFreeSpacePercent: SettingsProvider.GetNullableIntValue("db.backupMinFreeSpacePercent"));

                case AllowedDbTypes.MsSql:
                    return new iikoBiz.MsSql.MsSqlForPosSpecificFactory(
                        connectionString,
                        SettingsProvider.GetStringValue("db.connection_string.master"), isTestServerOrLocalMachine);

                case AllowedDbTypes.Sqlite:
                    return new SqliteSpecificFactory(connectionString, isTestEnvironment: isTestServerOrLocalMachine);

                default:
                    // Reached only if AllowedDbTypes gains a member that has no case here.
                    throw new ArgumentOutOfRangeException($"Unsupported dbType value: {dbType}.");
            }
        }
    }
}
