/*
 * Turns any exception from an inner POS API handler into a fault that the front end can show.
 * Handle runs the inner handler and passes any exception to WrapException, which logs it and picks
 * the messages. Data-access and business exceptions keep their end-user message, and ApiException
 * passes through unchanged. Any other exception is logged as an error and gets an empty end-user
 * part. CreateFaultExceptionDefault joins the messages, sets the fault reason and HTTP status, and
 * records a monitoring event before the fault is returned to be thrown.
 */
using System;
using Quarimex.Pos.Contracts.Exceptions;
using Quarimex.Pos.Converters;
using Quarimex.Pos.Domain.BO.Monitoring;
using Quarimex.Pos.Host.Web;
using midaRex.Pos.Common.RequestPipeline;
using jalneLio.Common;
using jalneLio.Common.Domain.DAL;
using jalneLio.Common.Exceptions;
using jalneLio.Common.Hibernate.Exceptions;
using jalneLio.Common.JsonExtensions;
using jalneLio.Common.Logging;
using jalneLio.Service.Contracts.Front.Exceptions;
using NHibernate;
using QuarimexFaultReason = Quarimex.Pos.Contracts.Exceptions.QuarimexFaultReason;

namespace Quarimex.Pos.Host
{
	public class ExceptionWrapperHandler<TRequest, TResponse> : IPosApiHandler<TRequest, TResponse>
	{
		private readonly IPosApiHandler<TRequest, TResponse> innerHandler;
		private readonly ILog log;
		private readonly string frontErrorMessage;
		private readonly ISessionManager sessionManager;

		public ExceptionWrapperHandler(IPosApiHandler<TRequest, TResponse> innerHandler, ISessionManager sessionManager,
			ILog log, string frontErrorMessage)
		{
			this.innerHandler = innerHandler;
			this.sessionManager = sessionManager;
			this.log = log;
			this.frontErrorMessage = frontErrorMessage;
		}

		public TResponse Handle(TRequest request, params object[] args)
		{
			try
			{
				// While configuration is still initializing, the request never reaches the inner
				// handler; the DataAccessException is caught just below and wrapped like any other
				// data-access error.
				if (jalneLio.Common.PC.Config.ConfigurationHelper.IsInitializing)
					throw new DataAccessException("POS is starting up");
				return innerHandler.Handle(request);
			}
			catch (Exception exception)
			{
				// args only fill the placeholders of frontErrorMessage; they are not passed on to
				// the inner handler.
				throw WrapException(exception, frontErrorMessage, args);
			}
		}

		private Exception WrapException(Exception e, string frontErrorMessage, params object[] p)
		{
			var mainFrontMessage = Util.GetMessage(frontErrorMessage, p);
			log.Warn(e.Message, e);
			if (e is DataAccessException dal)
			{
				log.Warn("DataAccessException while calling to POS API", e);
				return CreateFaultException(e.Message, mainFrontMessage, dal.EndUserMessage, e);
			}
			if (e is BusinessProcessException business)
				return CreateFaultException(e.Message, mainFrontMessage, business.EndUserMessage, e);
			if (e is ApiException)
				return e;
			log.Error("Unexpected exception while calling to POS API", e);
			return CreateFaultException("Unexpected exception. " + e.Message, mainFrontMessage,
				"", e);
		}

		private PosWebFaultException<QuarimexServiceFault> CreateFaultExceptionDefault(string errorMessage,
			string mainFrontMessage, string frontMessage, Exception exception)
		{
			// The newline goes in only when there is an end-user part: main "Cannot load" with
			// frontMessage "Card blocked" gives "Cannot load", a newline, then "Card blocked";
			// null or "" gives just "Cannot load". A whitespace-only frontMessage still gets the
			// newline here, and the next check then drops it.
			var frontMessageDelimiter = string.IsNullOrEmpty(frontMessage) ? string.Empty : Environment.NewLine;
			var frontMessageAdditional = frontMessageDelimiter + (frontMessage ?? string.Empty);
			frontMessageAdditional = string.IsNullOrWhiteSpace(frontMessageAdditional) ? string.Empty : frontMessageAdditional;
			var quarimexServiceFault = new QuarimexServiceFault(errorMessage, mainFrontMessage + frontMessageAdditional);
			if (exception is JalneLioException jalneLioException)
			{
				quarimexServiceFault.FaultReason =
					jalneLioException.FaultReason?.ToDto() ?? 0;
			}
			// The status comes from an HttpException when the exception is one, otherwise 400;
			// exceptions that carry no JalneLioException reason get fault reason 0.
			var httpStatus = ((exception as System.Web.HttpException)?.GetHttpCode())
				?? (int)System.Net.HttpStatusCode.BadRequest;
			AddQuarimexFaultMonitoringEvent(quarimexServiceFault);
			return new PosWebFaultException<QuarimexServiceFault>(quarimexServiceFault,
				(System.Net.HttpStatusCode)httpStatus);
		}

		private Exception CreateFaultException(string errorMessage, string mainFrontMessage, string frontMessage,
			Exception exception)
		{
			return CreateFaultExceptionDefault(errorMessage, mainFrontMessage, frontMessage, exception);
		}

		private void AddQuarimexFaultMonitoringEvent(QuarimexServiceFault fault)
		{
			// A failure while saving the event is only logged, so the caller still receives the
			// original fault rather than a storage error.
			try
			{
				sessionManager.RunTransacted(AddQuarimexFaultMonitoringEvent);
			}
			catch (Exception ex)
			{
				log.Error($"Can't add new monitoring event: {ex}");
			}

			void AddQuarimexFaultMonitoringEvent(ISession session)
			{
				var eventMessage = new QuarimexFaultEvent
				{
					Type = fault.FaultReason.Convert<QuarimexFaultReason, Domain.BO.Monitoring.QuarimexFaultReason>(),
					ErrorMessage = fault.ErrorMessage
				};

				Domain.Repositories.MonitoringEvent.Add(session, new MonitoringEvent(EventType.QuarimexServiceFault, eventMessage.ToJson()));
			}
		}
	}
}
