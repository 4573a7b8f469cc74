// Stand-in for the maker's jalneLio.Common.Hibernate library (not served by any registry): the database version, kept in a one-row table.
using System;
using jalneLio.Common.Domain.DAL;
using NHibernate;

namespace jalneLio.Common.Hibernate.DAL
{
	public class DbVersionRepository : IDbVersionRepository
	{
		public Version GetVersion(ISession session)
		{
			CreateTable(session);
			var version = session.CreateSQLQuery("SELECT Version FROM DbVersion LIMIT 1").UniqueResult<string>();
			return version == null ? null : Version.Parse(version);
		}

		public void SetVersion(ISession session, Version version)
		{
			CreateTable(session);
			session.CreateSQLQuery("DELETE FROM DbVersion").ExecuteUpdate();
			session.CreateSQLQuery("INSERT INTO DbVersion (Version) VALUES (:version)").SetString("version", version.ToString()).ExecuteUpdate();
		}

		private static void CreateTable(ISession session)
		{
			session.CreateSQLQuery("CREATE TABLE IF NOT EXISTS DbVersion (Version TEXT NOT NULL)").ExecuteUpdate();
		}
	}
}
