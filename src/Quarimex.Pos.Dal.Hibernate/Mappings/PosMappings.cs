using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using jalneLio.Common.Domain.BO.DB;
using NHibernate.Engine;
using NHibernate.Id;
using NHibernate.SqlTypes;
using NHibernate.UserTypes;

namespace Quarimex.Pos.Dal.Hibernate.Mappings.Sqlite
{
	// Marks the assembly whose embedded *.hbm.xml map the Domain for SQLite.
	public sealed class PosMappingsSqlite
	{
	}
}

namespace Quarimex.Pos.Dal.Hibernate.Mappings.MsSql
{
	// Marks the assembly whose embedded *.hbm.xml map the Domain for SQL Server (the same mappings).
	public sealed class PosMappingsMsSql
	{
	}
}

namespace Quarimex.Pos.Dal.Hibernate
{
	// DateTimeOffset as its UTC ticks (SQLite has no such type); read back in local time.
	public sealed class UtcTicksDateTimeOffsetType : IUserType
	{
		public SqlType[] SqlTypes => new[] { SqlTypeFactory.Int64 };

		public Type ReturnedType => typeof(DateTimeOffset);

		public bool IsMutable => false;

		public new bool Equals(object x, object y) => object.Equals(x, y);

		public int GetHashCode(object x) => x?.GetHashCode() ?? 0;

		public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
		{
			var value = rs[names[0]];
			return value == DBNull.Value ? null : (object)new DateTimeOffset(Convert.ToInt64(value), TimeSpan.Zero).ToLocalTime();
		}

		public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
		{
			cmd.Parameters[index].Value = value == null ? DBNull.Value : (object)((DateTimeOffset)value).UtcTicks;
		}

		public object DeepCopy(object value) => value;

		public object Replace(object original, object target, object owner) => original;

		public object Assemble(object cached, object owner) => cached;

		public object Disassemble(object value) => value;
	}
}

namespace Quarimex.Pos.Dal.Hibernate
{
	// Keeps an id given by the main server or the POS (external programs), else makes a sequential one.
	public sealed class IdGenerator : IIdentifierGenerator
	{
		private static readonly GuidCombGenerator Comb = new GuidCombGenerator();

		public object Generate(ISessionImplementor session, object obj) =>
			obj is Entity entity && entity.Id != Guid.Empty ? entity.Id : Comb.Generate(session, obj);

		public Task<object> GenerateAsync(ISessionImplementor session, object obj, CancellationToken cancellationToken) =>
			Task.FromResult(Generate(session, obj));
	}
}
