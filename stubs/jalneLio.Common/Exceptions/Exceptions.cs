// Stand-in for the maker's jalneLio.Common.Exceptions library (not served by any registry): the exceptions the API answers with.
using System;
using System.Net;

namespace jalneLio.Common.Exceptions
{
	public enum ApiExceptionLogLevel
	{
		Warn,
		Error
	}

	public class ApiException : Exception
	{
		public ApiException(string message, HttpStatusCode status) : base(message)
		{
			Status = status;
		}

		public HttpStatusCode Status { get; }

		public ApiExceptionLogLevel LogLevel => (int)Status < 500 ? ApiExceptionLogLevel.Warn : ApiExceptionLogLevel.Error;
	}

	public class BusinessProcessException : Exception
	{
		public BusinessProcessException(string message, string endUserMessage, Exception innerException = null) : base(message, innerException)
		{
			EndUserMessage = endUserMessage;
		}

		public string EndUserMessage { get; }
	}
}
