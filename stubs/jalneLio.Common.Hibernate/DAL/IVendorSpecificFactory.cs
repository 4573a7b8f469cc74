// Stand-in for the maker's jalneLio.Common.Hibernate library (not served by any registry): what a database vendor adds to the NHibernate configuration.
using NHibernate.Cfg.Loquacious;

namespace jalneLio.Common.Hibernate.DAL
{
	public interface IVendorSpecificFactory
	{
		IConnectionStringHelper GetConnectionStringHelper();

		DbInitializer GetDbInitializer();

		void ApplySpecifics(IDbIntegrationConfigurationProperties db);
	}

	public interface IConnectionStringHelper
	{
		string GetConnectionString();
	}
}
