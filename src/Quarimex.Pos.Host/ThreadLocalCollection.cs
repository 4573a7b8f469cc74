/*
 * Holds string values such as terminal id, client address and user agent in a dictionary kept per
 * thread, so each thread sees only its own values.
 */
using System.Collections.Generic;
using System.Threading;
using jalneLio.Common;

namespace Quarimex.Pos.Host {
	public class ThreadLocalCollection {
		public const string TerminalIdPropertyName = "terminalId";
		public const string ClientAddressPropertyName = "clientAddress";
		public const string ClientUserAgentPropertyName = "clientUserAgent";

		private static readonly ThreadLocal<Dictionary<string, string>> Items = new ThreadLocal<Dictionary<string, string>>(() => new Dictionary<string, string>());

		/// <summary>
		/// Throws KeyNotFoundException if this thread never set the key.
		/// </summary>
		public static string GetValue(string key) => Items.Value[key];

		public static string GetValueOrDefault(string key, string defaultValue = null) => Items.Value.GetValueOrDefault(key, defaultValue);

		public static string SetValue(string key, string value) {
			Items.Value[key] = value;
			return value;
		}

		/// <summary>
		/// A null or empty value leaves the stored value as it is and returns null.
		/// </summary>
		public static string SetIfHasValue(string key, string value) => !string.IsNullOrEmpty(value) ? SetValue(key, value) : null;
	}
}
