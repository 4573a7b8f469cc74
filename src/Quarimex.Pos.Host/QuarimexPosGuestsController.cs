/*
 * Every guest operation passes its request unchanged to the IQuarimexGuestService held by the base
 * controller as Service and returns that service's result. No checks or conversions happen here,
 * so validation and errors come from the guest service.
 */
using Quarimex.Pos.Contracts;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Contracts.Data.Guests;
using midaRex.Pos.Common.Services;
using Quarimex.Pos.Domain;

namespace Quarimex.Pos.Host
{
	public class QuarimexPosGuestsController : BaseQuarimexController<IQuarimexGuestService>, IQuarimexGuestsService
	{
		/// <summary>
		/// The constructor only forwards the service and POS server state to the base controller.
		/// </summary>
		public QuarimexPosGuestsController(IQuarimexGuestService service, PosServerState posServerState) : base(service, posServerState)
		{
		}

		public void BindCardToPhone(BindCardToPhoneRequest request)
		{
			Service.BindCardToPhone(request);
		}

		public UserWalletsResult GetUserWallets(UserWalletsRequest request)
		{
			return Service.GetUserWallets(request);
		}

		public CertificateInfoResult GetCertificateInfo(CertificateInfoRequest request)
		{
			return Service.GetCertificateInfo(request);
		}

		public void RegisterGuest(RegisterGuestRequest request)
		{
			Service.RegisterGuest(request);
		}

		public AuthorizeResult TryFindGuest(AuthData authData)
		{
			return Service.TryFindGuest(authData);
		}

		public ReferrerInfo SetReferrer(SetReferrerRequest request)
		{
			return Service.SetReferrer(request);
		}

		public ReferrerInfo GetReferrerInfo(AuthData request)
		{
			return Service.GetReferrerInfo(request);
		}

		public void ActivateCertificate(ActivateCertificateRequest request)
		{
			Service.ActivateCertificate(request);
		}
	}
}
