// Stand-in for the maker's jalneLio.Common.Hibernate library (not served by any registry): the data access error.
using System;

namespace jalneLio.Common.Hibernate.Exceptions
{
	public class DataAccessException : Exception
	{
		public DataAccessException(string message, string endUserMessage = null, Exception innerException = null) : base(message, innerException)
		{
			EndUserMessage = endUserMessage;
		}

		public string EndUserMessage { get; }
	}
}
