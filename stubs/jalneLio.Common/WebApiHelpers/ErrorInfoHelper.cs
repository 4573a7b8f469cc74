// Stand-in for the maker's jalneLio.Common.WebApiHelpers library (not served by any registry): exception to fault body.
using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using jalneLio.Common.Exceptions;
using jalneLio.Common.Hibernate.Exceptions;
using jalneLio.Service.Contracts.Api.Data;
using jalneLio.Service.Contracts.Front.Exceptions;

namespace jalneLio.Common.WebApiHelpers
{
	public static class ErrorInfoHelper
	{
		public static ErrorInfo ToErrorInfo(this Exception exception)
		{
			var message = exception.Message ?? "";
			return new ErrorInfo
			{
				Code = exception.GetType().Name,
				ErrorCode = exception is JalneLioException j ? (j.FaultReason ?? JalneLioFaultReason.UnknownReason).ToString() : exception.GetType().Name,
				Message = message,
				// the description also goes into a response header, which takes printable ASCII only
				Description = message.All(c => c >= ' ' && c <= '~') ? message : Uri.EscapeDataString(message),
				UiMessage = exception is BusinessProcessException b ? b.EndUserMessage
					: exception is DataAccessException d ? d.EndUserMessage : null,
				HttpStatusCode = exception is SerializationException ? HttpStatusCode.BadRequest
					: exception is ApiException api ? api.Status : HttpStatusCode.InternalServerError
			};
		}
	}
}
