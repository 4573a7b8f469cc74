/*
 * Base for service controllers that pass every call through one wrapper. Transacted helpers first
 * check that the POS and organization settings exist, then run the work inside a hibernate
 * transaction. Any exception is logged and turned into a web fault that carries a technical
 * message, a front-end message and an HTTP status. Derived controllers pick the Run form (no
 * result) or the Call form (result), with a session or a CallContext, and every form ends in
 * WrapException.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading.Tasks;
using Quarimex.Pos.Contracts.Exceptions;
using Quarimex.Pos.Converters;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Monitoring;
using Quarimex.Pos.Host.Properties;
using midaRex.Pos.Synchronization.Services;
using jalneLio.Common;
using jalneLio.Common.Exceptions;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Hibernate.DAL;
using jalneLio.Common.Hibernate.Exceptions;
using jalneLio.Common.Logging;
using jalneLio.Service.Contracts.Front.Exceptions;
using NHibernate;

namespace Quarimex.Pos.Host {
	public abstract class BaseQuarimexController {
		protected static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(BaseQuarimexController));
		private readonly HibernateSessionManager sessionManager;
		protected readonly UniformSynchronizeService syncService;

		protected BaseQuarimexController(HibernateSessionManager sessionManager, UniformSynchronizeService syncService) {
			this.sessionManager = sessionManager;
			this.syncService = syncService;
		}

		/// <summary>
		/// Ид терминала сервера, с которого сделан запрос к Quarimex'у. Используется для логгирования.
		/// </summary>
		protected internal static string TerminalIdForLog => ThreadLocalCollection.GetValueOrDefault(ThreadLocalCollection.TerminalIdPropertyName) is string s ? ", terminalId " + s : null;

		/// <summary>
		/// Virtual so a subclass can supply another manager; every transacted helper and
		/// LogWarningToBizAsync get it here.
		/// </summary>
		protected virtual HibernateSessionManager GetSessionManager() => sessionManager;

		/// <summary>
		/// ValidateSettings runs in the same transacted callback before the action, so the action
		/// never gets a session lacking either settings singleton.
		/// </summary>
		protected void RunTransactedWrapException(Action<ISession> action, string frontErrorMessage, params object[] p) {
			try {
				GetSessionManager().RunTransacted(session => {
					ValidateSettings(session);
					action.Invoke(session);
				});
			} catch (Exception exception) {
				throw WrapException(exception, frontErrorMessage, p);
			}
		}

		protected TResult CallTransactedWrapException<TResult>(Func<ISession, TResult> func, string frontErrorMessage, params object[] p) {
			try {
				return GetSessionManager().CallTransacted(session => {
					ValidateSettings(session);
					return func.Invoke(session);
				});
			} catch (Exception exception) {
				throw WrapException(exception, frontErrorMessage, p);
			}
		}

		/// <summary>
		/// A fresh CallContext is created inside the transaction, so it wraps that transaction's
		/// session.
		/// </summary>
		protected void RunTransactedCallContextWrapException(Action<CallContext> action, string frontErrorMessage, params object[] p) =>
			RunTransactedWrapException(session => action.Invoke(CallContext.Create(session)), frontErrorMessage, p);

		protected TResult CallTransactedCallContextWrapException<TResult>(Func<CallContext, TResult> func, string frontErrorMessage, params object[] p) =>
			CallTransactedWrapException(session => func.Invoke(CallContext.Create(session)), frontErrorMessage, p);

		/// <summary>
		/// Gives exception wrapping only, with no transaction and no settings check.
		/// </summary>
		protected void RunWrapException(Action action, string frontErrorMessage, params object[] p) {
			try { action.Invoke(); } catch (Exception exception) { throw WrapException(exception, frontErrorMessage, p); }
		}

		protected TResult CallWrapException<TResult>(Func<TResult> func, string frontErrorMessage, params object[] p) {
			try { return func.Invoke(); } catch (Exception exception) { throw WrapException(exception, frontErrorMessage, p); }
		}

		/// <summary>
		/// PosSettings is checked first, so when both are missing the error points to the POS
		/// connection rather than synchronization.
		/// </summary>
		protected void ValidateSettings(ISession session) {
			if (session.TryGetSingleton<PosSettings>() == null) {
				throw new BusinessProcessException("PosSettings does not exist. Check your connection settings with POS.", Resources.PosSettingsDoesNotExist);
			}
			if (session.TryGetSingleton<OrganizationSettings>() == null) {
				throw new BusinessProcessException("OrganizationSettings does not exist. You need to run POS synchronization at first.", Resources.SynchronizationIsRequired);
			}
		}

		/// <summary>
		/// Cоздает и тут же закоммичает запись с Warning'ом
		/// </summary>
		protected void LogWarningToBizAsync(string message) {
			// Not awaited: the caller returns at once, the event commits in its own transaction on
			// a pool thread, and failures there never reach the caller.
			Task.Factory.StartNew(() => {
				GetSessionManager().RunTransacted(session => {
					var warning = new LogWarningEvent { Message = message };
					Repositories.MonitoringEvent.Add(session, new MonitoringEvent(EventType.LogWarning, warning.ToJson()));
				});
			});
		}

		/// <summary>
		/// Every exception is logged as a warning. Data-access and business errors keep their
		/// message and end-user text. Communication and API exceptions are returned unchanged for
		/// the caller to throw. Anything else is logged as an error and gets an "Unexpected
		/// exception." prefix with no end-user part.
		/// </summary>
		private static Exception WrapException(Exception e, string frontErrorMessage, params object[] p) {
			var mainFrontMessage = Util.GetMessage(frontErrorMessage, p);
			Log.Warn(e.Message, e);
			if (e is DataAccessException d) {
				Log.Error("DataAccessException while calling to POS API", e);
				return CreateFaultException(e.Message, mainFrontMessage, d.EndUserMessage, e);
			}
			if (e is BusinessProcessException b) {
				return CreateFaultException(e.Message, mainFrontMessage, b.EndUserMessage, e);
			}
			if (e is CommunicationException || e is ApiException) {
				return e;
			}

			Log.Error("Unexpected exception while calling to POS API", e);
			return CreateFaultException("Unexpected exception. " + e.Message, mainFrontMessage, "", e);
		}

		private static Exception CreateFaultException(string errorMessage, string mainFrontMessage, string frontMessage, Exception exception) =>
			CreateFaultExceptionDefault(errorMessage, mainFrontMessage, frontMessage, exception);

		private static Web.PosWebFaultException<QuarimexServiceFault> CreateFaultExceptionDefault(string errorMessage, string mainFrontMessage, string frontMessage, Exception exception) {
			// A line break is added only when there is end-user text: "Order not saved" plus
			// "Check settings" gives "Order not saved", NewLine, "Check settings".
			var fullFrontMessage = $"{(string.IsNullOrEmpty(frontMessage) ? string.Empty : Environment.NewLine)}{frontMessage ?? string.Empty}";
			// Whitespace-only end-user text such as "  " would leave NewLine plus spaces; this
			// drops it.
			fullFrontMessage = string.IsNullOrWhiteSpace(fullFrontMessage) ? string.Empty : fullFrontMessage;
			var communicationFault = new QuarimexServiceFault(errorMessage, mainFrontMessage + fullFrontMessage);

			if (exception is JalneLioException ex) {
				communicationFault.FaultReason = ex.FaultReason?.ToDto() ?? QuarimexFaultReason.UnknownReason;
			}

			System.Net.HttpStatusCode code;
			// An HttpException keeps its own status; every other exception maps to 400 Bad
			// Request.
			if (exception is System.Web.HttpException httpEx) {
				code = (System.Net.HttpStatusCode) httpEx.GetHttpCode();
			} else {
				code = System.Net.HttpStatusCode.BadRequest;
			}

			return new Web.PosWebFaultException<QuarimexServiceFault>(communicationFault, code);
		}
	}
}
