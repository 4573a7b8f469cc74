// Stand-in for the maker's jalneLio.Service.Contracts library (not served by any registry): the fault body the web API answers with.
using System;
using System.Net;

namespace jalneLio.Service.Contracts.Api.Data
{
	public class ErrorInfo
	{
		public ErrorInfo()
		{
		}

		[Obsolete("Use the object initializer")]
		public ErrorInfo(string message, HttpStatusCode httpStatusCode)
		{
			Message = message;
			Description = message;
			HttpStatusCode = httpStatusCode;
		}

		public string Code { get; set; }
		public string ErrorCode { get; set; }
		public string Message { get; set; }
		public string Description { get; set; }
		public string UiMessage { get; set; }
		public HttpStatusCode HttpStatusCode { get; set; }
	}
}
