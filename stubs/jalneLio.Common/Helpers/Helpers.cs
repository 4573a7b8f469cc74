// Stand-in for the maker's jalneLio.Common.Helpers library (not served by any registry): enum parsing and password hashing.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace jalneLio.Common.Helpers
{
	public static class EnumUtils
	{
		// parses a name or a number and accepts it only if it is a defined value; leaves value unchanged otherwise
		public static bool TryParseAndCheck<T>(string text, ref T value) where T : struct
		{
			if (!Enum.TryParse(text, true, out T parsed) || !Enum.IsDefined(typeof(T), parsed))
			{
				return false;
			}
			value = parsed;
			return true;
		}
	}

	public static class PasswordHelper
	{
		public static string GetPasswordHash(string password)
		{
			using (var sha = SHA256.Create())
			{
				return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? "")).Select(b => b.ToString("x2")));
			}
		}
	}
}
