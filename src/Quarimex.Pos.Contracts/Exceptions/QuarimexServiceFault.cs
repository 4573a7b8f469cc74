/*
 * Fault data for failed service calls, with a reason code and two messages.
 */
namespace Quarimex.Pos.Contracts.Exceptions
{
	public enum QuarimexFaultReason
	{
		UnknownReason = 0,
		UserAuthorizationFailed = 1,
		CannotParseArgument = 2,
		CouponAlreadyActivated = 3,
		CouponUseError = 4
	}

	public class QuarimexServiceFault
	{
		/// <summary>
		/// FaultReason is not set here, so it stays UnknownReason (0) until assigned.
		/// </summary>
		public QuarimexServiceFault(string errorMessage, string frontMessage)
		{
			ErrorMessage = errorMessage;
			FrontMessage = frontMessage;
		}

		public string ErrorMessage { get; set; }

		/// <summary>
		/// A second message, kept apart from ErrorMessage.
		/// </summary>
		public string FrontMessage { get; set; }

		public QuarimexFaultReason FaultReason { get; set; }
	}
}
