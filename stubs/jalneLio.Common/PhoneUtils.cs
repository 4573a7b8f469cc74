// Stand-in for the maker's jalneLio.Common library (not served by any registry): phone number normalization.
using System.Linq;

namespace jalneLio.Common.Domain.Utils
{
	public static class PhoneUtils
	{
		// keeps digits only and a leading '+'; a Russian 8XXXXXXXXXX becomes +7XXXXXXXXXX
		public static string Normalize(string phone)
		{
			if (string.IsNullOrWhiteSpace(phone))
			{
				return phone;
			}
			var digits = new string(phone.Where(char.IsDigit).ToArray());
			if (digits.Length == 11 && digits[0] == '8' && !phone.TrimStart().StartsWith("+"))
			{
				digits = "7" + digits.Substring(1);
			}
			return "+" + digits;
		}
	}
}
