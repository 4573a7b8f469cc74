/*
 * Persisted settings and identities of the POS: its login to the main server, the organization's
 * currency and sync options, one PosClientInfo per connecting terminal, API users and stored order
 * hashes. CommonConstants names the current client protocol.
 */
using System;
using jalneLio.Common.Domain.BO.DB;

namespace Quarimex.Pos.Domain.BO
{
	public class PosSettings : Entity
	{
		public string Login { get; set; }

		public string Password { get; set; }

		public string MainServerHost { get; set; }

		public int BizPortToSync { get; set; }

		/// <summary>
		/// Leaves Password out of the text.
		/// </summary>
		public override string ToString() => $"Login: {Login}, main server: {MainServerHost}:{BizPortToSync}";
	}

	/// <summary>
	/// Modes combine bitwise, and None (0) means no option is set.
	/// </summary>
	[Flags]
	public enum GuestsCheckinMode
	{
		None = 0,
		CreateGuestsOnServer = 1
	}

	public enum PosSyncMode
	{
		Uniform = 0,
		Legacy = 1
	}

	public class OrganizationSettings : Entity
	{
		public string Name { get; set; }

		public string CurrencyIsoName { get; set; }

		public decimal MinimumDenomination { get; set; }

		public int DecimalPartLength { get; set; }

		public GuestsCheckinMode GuestsCheckinMode { get; set; }

		public PosSyncMode PosSyncMode { get; set; }
	}

	public enum ClientProtocol
	{
		Version1 = 1,
		Version2 = 2,
		Version3 = 3
	}

	public static class CommonConstants
	{
		/// <summary>
		/// Version3 is the highest value of ClientProtocol.
		/// </summary>
		public const ClientProtocol CurrentClientProtocol = ClientProtocol.Version3;
	}

	public enum PosClientType
	{
		Front = 0,
		IikoOffice = 1
	}

	public class PosClientInfo : Entity
	{
		/// <summary>
		/// NHibernate uses this parameterless constructor to materialize loaded rows.
		/// </summary>
		protected PosClientInfo()
		{
		}

		public PosClientInfo(string terminalId, ClientProtocol protocol, PosClientType clientType, string machineName, string rmsVersion, string address, string details)
		{
			TerminalId = terminalId;
			// The constructor reuses Update, so a new record and an updated one set the same six
			// fields, and Update never changes TerminalId.
			Update(protocol, clientType, machineName, rmsVersion, address, details);
		}

		public string TerminalId { get; set; }

		public ClientProtocol ClientProtocol { get; set; }

		public PosClientType PosClientType { get; set; }

		public string MachineName { get; set; }

		public string RmsVersion { get; set; }

		public string Address { get; set; }

		public string Details { get; set; }

		public void Update(ClientProtocol protocol, PosClientType clientType, string machineName, string rmsVersion, string address, string details)
		{
			ClientProtocol = protocol;
			PosClientType = clientType;
			MachineName = machineName;
			RmsVersion = rmsVersion;
			Address = address;
			Details = details;
		}
	}

	public class ApiClient : Entity
	{
		public string UserName { get; set; }

		public string PasswordHash { get; set; }
	}

	// The hash of an order whose BonusCard discounts are fixed (the order's id is the key).
	public class OrderHash
	{
		/// <summary>
		/// NHibernate uses this constructor for loaded rows, while code builds hashes through the
		/// other one.
		/// </summary>
		protected OrderHash()
		{
		}

		public OrderHash(Guid orderId, int hashCode)
		{
			OrderId = orderId;
			HashCode = hashCode;
		}

		public Guid OrderId { get; set; }

		public int HashCode { get; set; }
	}
}
