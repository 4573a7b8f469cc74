/*
 * Credentials and client details for requesting an access token, the same fields GetAccessToken
 * takes. That method requires only user name and password and defaults the rest to null.
 */
namespace Quarimex.Pos.Contracts.Data.Requests
{
	public class AccessTokenRequest
	{
		public string UserName { get; set; }

		public string Password { get; set; }

		public string TerminalId { get; set; }

		public string ClientProtocol { get; set; }

		public string ClientType { get; set; }

		public string MachineName { get; set; }

		public string RmsVersion { get; set; }
	}
}
