/*
 * Holds one process-wide base URI for the main server, built as http with the trimmed host and
 * port, or null for a blank host. The field is volatile so that readers on other threads see each
 * update.
 */
using System;

namespace midaRex.Pos.Synchronization.Helpers
{
	public sealed class SyncUriHolder
	{
		public static SyncUriHolder Instance { get; } = new SyncUriHolder();

		private volatile Uri baseUri;

		public Uri BaseUri => baseUri;

		public void UpdateBaseUri(string host, int port)
		{
			baseUri = string.IsNullOrWhiteSpace(host) ? null : new UriBuilder("http", host.Trim(), port).Uri;
		}
	}
}
