/*
 * Implements IQuarimexService as a facade over three services. Order, payment, coupon, combo and
 * authorisation calls go to IQuarimexPosService. Synchronize goes to UniformSynchronizeService,
 * and external program calls go to IProgramsService. Only the three Unbind methods check their
 * request for null; the others pass the request on as received.
 */
using System;
using Quarimex.Pos.Contracts;
using Quarimex.Pos.Contracts.Data;
using midaRex.Pos.Common.Services;
using midaRex.Pos.Synchronization.Services;

namespace Quarimex.Pos.Host
{
	public sealed class QuarimexService : IQuarimexService
	{
		private readonly IQuarimexPosService service;
		private readonly UniformSynchronizeService syncService;
		private readonly IProgramsService programsService;
		
		/// <summary>
		/// Not used anywhere in this class.
		/// </summary>
		internal const string DefaultTerminalId = "unknown";

		public QuarimexService(
			UniformSynchronizeService syncService,
			IQuarimexPosService service,
			IProgramsService programsService)
		{
			this.service = service;
			this.syncService = syncService;
			this.programsService = programsService;
		}
		
		/// <summary>
		/// The optional client details default to null and are passed on unchanged.
		/// </summary>
		public string GetAccessToken(string userName, string password, string terminalId = null, string clientProtocol = null, string clientType = null, string machineName = null, string rmsVersion = null)
		{
			return service.GetAccessToken(userName, password, terminalId, clientProtocol, clientType, machineName, rmsVersion);
		}

		public CheckinResult Checkin(CheckinRequest request)
		{
			return service.Checkin(request);
		}

		public AuthorizeResult Authorize(AuthorizeRequest request)
		{
			return service.Authorize(request);
		}

		public void UnbindGuestFromOrder(UnbindGuestFromOrderRequest request)
		{
			// A null request is rejected here before it reaches the POS service.
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}
			service.UnbindGuestFromOrder(request);
		}

		public void UnbindAllCouponsFromOrder(UnbindAllCouponsFromOrderRequest request)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}
			service.UnbindAllCouponsFromOrder(request);
		}

		public void UnbindCouponFromOrder(UnbindCouponFromOrderRequest request)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}
			service.UnbindCouponFromOrder(request);
		}

		public CheckinResult UpdateOrder(UpdateOrderRequest request)
		{
			return service.UpdateOrder(request);
		}

		public CombosInfoResult GetCombosInfo(GetCombosInfoRequest request)
		{
			return service.GetCombosInfo(request);
		}

		public ComboSpecification GetComboSpecification(GetComboSpecificationRequest request)
		{
			return service.GetComboSpecification(request);
		}

		public OptimalCombosResult GetOptimalCombos(GetOptimalCombosRequest request)
		{
			return service.GetOptimalCombos(request);
		}

		public void Pay(PayRequest request)
		{
			service.Pay(request);
		}

		public CloseResult Close(CloseRequest request)
		{
			return service.Close(request);
		}

		public void CancelPay(CancelPayRequest request)
		{
			service.CancelPay(request);
		}

		public RefundResult Refund(RefundRequest request)
		{
			return service.Refund(request);
		}

		public RefundResult RefundExternal(RefundExternalRequest request)
		{
			return service.RefundExternal(request);
		}

		public void Reset(ResetRequest request)
		{
			service.Reset(request);
		}

		public void Abort(AbortRequest request)
		{
			service.Abort(request);
		}

		public decimal GetComboProductPrice(GetComboProductPriceRequest request)
		{
			return service.GetComboProductPrice(request);
		}

		public decimal GetComboPrice(GetComboPriceRequest request)
		{
			return service.GetComboPrice(request);
		}

		public CalculateComboPriceResult CheckAndGetComboPrice(GetComboPriceRequest request)
		{
			return service.CheckAndGetComboPrice(request);
		}

		public CheckinResult GetPayments(GetPaymentsRequest request)
		{
			return service.GetPayments(request);
		}

		public void BindCertificate(BindCertificateRequest request)
		{
			service.BindCertificate(request);
		}

		public void PostFrontMonitoringData(PostFrontMonitoringDataRequest request)
		{
			service.PostFrontMonitoringData(request);
		}
		
		/// <summary>
		/// Synchronisation is handled by the synchronisation service, not by the POS service.
		/// </summary>
		public void Synchronize()
		{
			syncService.Synchronize();
		}

		public void SynchronizeOperational()
		{
		}

		public SaveProgramsResponse SaveExternalPrograms(SaveProgramsRequest request)
		{
			return programsService.Save(request);
		}

		/// <summary>
		/// The request is not passed on; all external programs are deleted whatever it contains.
		/// </summary>
		public DeleteProgramsResponse DeleteAllExternalPrograms(DeleteProgramsRequest request)
		{
			return programsService.DeleteAllPrograms();
		}

		public GetProgramsMaxRevisionResponse GetExternalProgramsMaxRevision(GetProgramsMaxRevisionRequest request)
		{
			// The request is ignored here as well; the result comes only from the programs
			// service.
			return programsService.GetMaxRevision();
		}
		
		public ValidateCouponsResult ValidateCoupons(ValidateCouponsRequest request)
		{
			return service.ValidateCoupons(request);
		}

		public GetRefillSumResponse GetRefillSum(GetRefillSumRequest request)
		{
			return service.GetRefillSum(request);
		}
	}
}
