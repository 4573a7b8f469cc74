/*
 * Exception carrying a fault detail object and the HTTP status to send with it;
 * ExceptionWrapperHandler throws it with QuarimexServiceFault.
 */
using System;
using System.Net;

namespace Quarimex.Pos.Host.Web
{
	public class PosWebFaultException<T> : Exception where T : class
	{
		public PosWebFaultException(T detail, HttpStatusCode httpStatusCode)
		{
			Detail = detail;
			HttpStatusCode = httpStatusCode;
		}

		public T Detail { get; }

		public HttpStatusCode HttpStatusCode { get; }
	}
}
