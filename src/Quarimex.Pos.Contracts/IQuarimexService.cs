/*
 * Three service contracts. IQuarimexService runs an order from checkin through updates, payment,
 * close and refund, and also prices combos. IQuarimexGuestsService registers and finds guests and
 * handles cards, wallets, certificates and referrers. IQuarimexPosConfigurationService covers
 * settings, ping, forced sync and local database tasks.
 */
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Contracts.Data.Guests;

namespace Quarimex.Pos.Contracts
{
	public interface IQuarimexService
	{
		/// <summary>
		/// Only userName and password are needed; the other parameters default to null.
		/// </summary>
		string GetAccessToken(string userName, string password, string terminalId = null, string clientProtocol = null,
			string clientType = null, string machineName = null, string rmsVersion = null);

		CheckinResult Checkin(CheckinRequest request);

		AuthorizeResult Authorize(AuthorizeRequest request);

		void UnbindGuestFromOrder(UnbindGuestFromOrderRequest request);

		void UnbindAllCouponsFromOrder(UnbindAllCouponsFromOrderRequest request);

		void UnbindCouponFromOrder(UnbindCouponFromOrderRequest request);

		/// <summary>
		/// Returns the same CheckinResult type as Checkin and GetPayments.
		/// </summary>
		CheckinResult UpdateOrder(UpdateOrderRequest request);

		CombosInfoResult GetCombosInfo(GetCombosInfoRequest request);

		ComboSpecification GetComboSpecification(GetComboSpecificationRequest request);

		OptimalCombosResult GetOptimalCombos(GetOptimalCombosRequest request);

		CheckinResult GetPayments(GetPaymentsRequest request);

		/// <summary>
		/// PayRequest carries a TransactionId, and CancelPay takes the same TransactionId to undo
		/// it.
		/// </summary>
		void Pay(PayRequest request);

		void CancelPay(CancelPayRequest request);

		CloseResult Close(CloseRequest request);

		RefundResult Refund(RefundRequest request);

		RefundResult RefundExternal(RefundExternalRequest request);

		void Reset(ResetRequest request);

		void Abort(AbortRequest request);

		void Synchronize();

		void SynchronizeOperational();

		/// <summary>
		/// Prices the items of a single combo group.
		/// </summary>
		decimal GetComboProductPrice(GetComboProductPriceRequest request);

		decimal GetComboPrice(GetComboPriceRequest request);

		/// <summary>
		/// Unlike GetComboPrice, reports a failed check through IsValid and Error next to the
		/// price.
		/// </summary>
		CalculateComboPriceResult CheckAndGetComboPrice(GetComboPriceRequest request);

		void BindCertificate(BindCertificateRequest request);

		void PostFrontMonitoringData(PostFrontMonitoringDataRequest request);

		ValidateCouponsResult ValidateCoupons(ValidateCouponsRequest request);

		GetRefillSumResponse GetRefillSum(GetRefillSumRequest request);
	}

	public interface IQuarimexGuestsService
	{
		void RegisterGuest(RegisterGuestRequest request);

		/// <summary>
		/// Finds a guest by credential and search scope, returning an AuthorizeResult.
		/// </summary>
		AuthorizeResult TryFindGuest(AuthData authData);

		void BindCardToPhone(BindCardToPhoneRequest request);

		UserWalletsResult GetUserWallets(UserWalletsRequest request);

		CertificateInfoResult GetCertificateInfo(CertificateInfoRequest request);

		void ActivateCertificate(ActivateCertificateRequest request);

		ReferrerInfo SetReferrer(SetReferrerRequest request);

		ReferrerInfo GetReferrerInfo(AuthData request);
	}

	public interface IQuarimexPosConfigurationService
	{
		void UpdateSettings(QuarimexPosSettings settings);

		PingResult Ping();

		void ForceSynchronize();

		void ForceGetCommands();

		/// <summary>
		/// Both local database calls take a login and password as arguments.
		/// </summary>
		void RestartLocalDbInstance(string login, string password);

		void BackupLocalDbInstance(string login, string password);

		GrantAccessResult GrantAccess(string login, string password, string userName);
	}
}
