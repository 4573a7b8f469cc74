/*
 * Sends JSON requests to the main server for synchronization. Get and Post both go through Send.
 * Send needs PosSettings with a host, builds the URI from SyncUriHolder's base, adds Basic
 * authentication from the stored login and password, limits the call with a timeout and parses the
 * reply as JSON. A server that cannot be reached and a non-success answer both become
 * MainServerException, and the latter carries the HTTP status that callers read for the
 * maintenance and problem flags.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using jalneLio.Common.Logging;
using midaRex.Pos.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;

namespace midaRex.Pos.Synchronization.Helpers
{
	internal sealed class MainServerException : Exception
	{
		/// <summary>
		/// Null when no answer came back, for example on a timeout or a connection failure.
		/// </summary>
		public HttpStatusCode? StatusCode { get; }

		public MainServerException(string message, HttpStatusCode? statusCode = null, Exception inner = null) : base(message, inner)
		{
			StatusCode = statusCode;
		}
	}

	internal static class MainServerClient
	{
		internal const string NoMainServer = "The POS works in standalone mode: there is no main server.";

		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(MainServerClient));
		/// <summary>
		/// One client is shared with no timeout of its own; each request's limit comes from the
		/// cancellation token created in Send.
		/// </summary>
		private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
		/// <summary>
		/// Request bodies are serialized with camelCase property names.
		/// </summary>
		private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };

		public static JToken Get(PosSettings settings, string route, int timeoutSeconds = 0)
		{
			return Send(settings, HttpMethod.Get, route, null, timeoutSeconds);
		}

		public static JToken Post(PosSettings settings, string route, object body)
		{
			return Send(settings, HttpMethod.Post, route, body, 0);
		}

		private static JToken Send(PosSettings settings, HttpMethod method, string route, object body, int timeoutSeconds)
		{
			if (settings == null || string.IsNullOrWhiteSpace(settings.MainServerHost))
				throw new MainServerException("The main server is not set: call posConfiguration/updateSettings first.");
			// SyncUriHolder is filled from the settings only while it is empty; otherwise its
			// current base is used.
			if (SyncUriHolder.Instance.BaseUri == null)
				SyncUriHolder.Instance.UpdateBaseUri(settings.MainServerHost, settings.BizPortToSync);
			var uri = new Uri(SyncUriHolder.Instance.BaseUri, route);
			// A zero or negative timeout falls back to SynchronizeTimeout, or to 60 seconds when
			// that is not positive. Example: Get with timeout 0 and SynchronizeTimeout 0 waits up
			// to 60 s.
			if (timeoutSeconds <= 0)
				timeoutSeconds = PosSettingsManager.SynchronizeTimeout > 0 ? PosSettingsManager.SynchronizeTimeout : 60;
			var timeout = TimeSpan.FromSeconds(timeoutSeconds);
			using (var request = new HttpRequestMessage(method, uri))
			using (var cancellation = new CancellationTokenSource(timeout))
			{
				// The Basic credentials are login:password encoded as UTF-8 and then Base64.
				request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
					Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.Login + ":" + settings.Password)));
				if (body != null)
					request.Content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
				Log.DebugFormat("{0} {1}", method, uri);
				HttpResponseMessage response;
				try
				{
					// Blocks on the async send; reaching the timeout cancels the token, and the
					// resulting OperationCanceledException is wrapped below.
					response = Http.SendAsync(request, cancellation.Token).GetAwaiter().GetResult();
				}
				catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is WebException)
				{
					throw new MainServerException($"The main server {uri.Authority} does not answer: {ex.GetBaseException().Message}", null, ex);
				}
				using (response)
				{
					var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					if (!response.IsSuccessStatusCode)
						throw new MainServerException($"The main server answered {(int)response.StatusCode} to {method} {uri.AbsolutePath}: {text}", response.StatusCode);
					// An empty or whitespace body yields null instead of a token.
					return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
				}
			}
		}
	}
}
