// Stand-in for the maker's iikoBiz.Common.Services library (not served by any registry): AES encryption with an HMAC-SHA256 seal, keys made at process start.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace iikoBiz.Common.Services
{
	public static class TokenCipher
	{
		private const int IvLength = 16;
		private const int MacLength = 32;

		private static readonly byte[] Key = NewKey();
		private static readonly byte[] MacKey = NewKey();

		public static string Encrypt(string text)
		{
			using (var aes = Aes.Create())
			{
				aes.Key = Key;
				var plain = Encoding.UTF8.GetBytes(text);
				var body = aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray();
				return Convert.ToBase64String(body.Concat(Mac(body)).ToArray());
			}
		}

		// null when the text is not a token this process sealed
		public static string Decrypt(string token)
		{
			byte[] sealedBody;
			try
			{
				sealedBody = Convert.FromBase64String(token ?? "");
			}
			catch (FormatException)
			{
				return null;
			}
			if (sealedBody.Length < IvLength + 16 + MacLength)
				return null;
			var body = sealedBody.Take(sealedBody.Length - MacLength).ToArray();
			var mac = Mac(body);
			var difference = 0;
			for (var i = 0; i < MacLength; i++)
				difference |= mac[i] ^ sealedBody[body.Length + i];
			if (difference != 0)
				return null;
			using (var aes = Aes.Create())
			{
				aes.Key = Key;
				aes.IV = body.Take(IvLength).ToArray();
				var plain = aes.CreateDecryptor().TransformFinalBlock(body, IvLength, body.Length - IvLength);
				return Encoding.UTF8.GetString(plain);
			}
		}

		private static byte[] Mac(byte[] body)
		{
			using (var hmac = new HMACSHA256(MacKey))
				return hmac.ComputeHash(body);
		}

		private static byte[] NewKey()
		{
			var key = new byte[32];
			using (var random = RandomNumberGenerator.Create())
				random.GetBytes(key);
			return key;
		}
	}
}
