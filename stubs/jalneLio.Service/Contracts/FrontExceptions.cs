// Stand-in for the maker's jalneLio.Service.Contracts library (not served by any registry): the front-end fault exception and its reasons.
using jalneLio.Common.Exceptions;

namespace jalneLio.Service.Contracts.Front.Exceptions
{
	public enum JalneLioFaultReason
	{
		UnknownReason = 0,
		UserAuthorizationFailed = 1,
		CannotParseArgument = 2,
		CouponAlreadyActivated = 3,
		CouponUseError = 4
	}

	public class JalneLioException : BusinessProcessException
	{
		public JalneLioException(string message, string endUserMessage, JalneLioFaultReason? faultReason = null) : base(message, endUserMessage)
		{
			FaultReason = faultReason;
		}

		public JalneLioFaultReason? FaultReason { get; }
	}
}

namespace jalneLio.Service.Contracts.Front.ArgumentExceptions
{
	public enum ApplicationErrorFaultReason
	{
		CannotParseArgument = Front.Exceptions.JalneLioFaultReason.CannotParseArgument,
		CouponAlreadyActivated = Front.Exceptions.JalneLioFaultReason.CouponAlreadyActivated,
		CouponUseError = Front.Exceptions.JalneLioFaultReason.CouponUseError
	}
}
