// Stand-in for the maker's iikoBiz.Auth library (not served by any registry): access tokens of the POS terminals, encrypted and with a lifetime.
using System;
using iikoBiz.Auth.Security;
using iikoBiz.Common.Services;
using jalneLio.Common;
using Newtonsoft.Json;

namespace iikoBiz.Auth
{
	public class AccessTokenData : IAccessTokenData, ITerminalAccessToken
	{
		public string UserName { get; set; }

		public string TerminalId { get; set; }

		public DateTime ExpiresUtc { get; set; }
	}
}

namespace iikoBiz.Auth.Security
{
	public interface IAccessTokenData
	{
	}

	public interface IAccessToken
	{
	}

	public interface ITerminalAccessToken : IAccessToken
	{
		string TerminalId { get; }
	}

	public interface IAccessTokenService<TData, TToken>
	{
		string Encrypt(TData data);

		// null when the token is garbled, forged or expired
		TToken DecryptAndCheck(string token);
	}

	public abstract class BaseAccessTokenService
	{
		public static IAccessTokenData GetAccessTokenData(string userName, TimeSpan lifetime, string terminalId)
		{
			return new AccessTokenData { UserName = userName, TerminalId = terminalId, ExpiresUtc = SystemTime.UtcNow + lifetime };
		}
	}

	public class AccessTokenService : BaseAccessTokenService, IAccessTokenService<IAccessTokenData, IAccessToken>
	{
		public string Encrypt(IAccessTokenData data)
		{
			return TokenCipher.Encrypt(JsonConvert.SerializeObject(data));
		}

		public IAccessToken DecryptAndCheck(string token)
		{
			var json = TokenCipher.Decrypt(token);
			var data = json == null ? null : JsonConvert.DeserializeObject<AccessTokenData>(json);
			return data != null && data.ExpiresUtc > SystemTime.UtcNow ? data : null;
		}
	}
}
