/*
 * Handles the POS's guest operations: registering a guest by phone, finding and authorizing
 * guests, binding cards, reading wallet balances, reading and activating certificates, and setting
 * or reading a guest's referrer. Each public method passes its body, together with a resource
 * message for the failure case, to RunTransactedWrapException or CallTransactedWrapException,
 * which supply the session. Authorize, BindCard, GetReferrer and GetCertificate are the steps
 * those bodies share. TryFindGuest can fetch a missing guest from the main server through the
 * synchronization service and then retry, when the organization settings carry the
 * CreateGuestsOnServer flag.
 */
using System;
using System.Linq;
using jalneLio.Common;
using jalneLio.Common.Domain.Utils;
using jalneLio.Common.Hibernate;
using jalneLio.Common.Hibernate.DAL;
using jalneLio.Service.Contracts.Front.Exceptions;
using midaRex.Pos.Common.Services;
using midaRex.Pos.Synchronization.Services;
using NHibernate;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Contracts.Data.Guests;
using Quarimex.Pos.Converters;
using Quarimex.Pos.Converters.Settings;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Guests;
using Quarimex.Pos.Host.Converter;
using Quarimex.Pos.Host.Properties;

namespace Quarimex.Pos.Host
{
	public class QuarimexGuestService : BaseQuarimexController, IQuarimexGuestService
	{
		public QuarimexGuestService(HibernateSessionManager sessionManager, UniformSynchronizeService syncService) : base(sessionManager, syncService)
		{
		}

		/// <summary>
		/// The phone is normalized before both checks, so two inputs that normalize to the same
		/// phone count as one guest and the second registration fails as a duplicate.
		/// </summary>
		public void RegisterGuest(RegisterGuestRequest request) => RunTransactedWrapException(session =>
		{
			var phone = PhoneUtils.Normalize(request.Phone);
			// An input that normalizes to null or empty fails with ArgumentException rather than
			// with a JalneLioException carrying a resource message.
			if (string.IsNullOrEmpty(phone))
				throw new ArgumentException("Phone must be not empty.");
			if (Repositories.Guest.TryGetByPhone(session, phone, false) != null)
				throw new JalneLioException($"Guest with phone {phone} already exists.", Resources.RegisterGuestFailed);

			// The guest gets a fresh id and the current SystemTime as its registration date, and
			// the request's sex value is converted by PosToEngineConverter.
			var guest = new Guest
			{
				Id = Guid.NewGuid(),
				Phone = phone,
				Name = request.Name,
				LastName = request.LastName,
				Email = request.Email,
				Birthday = request.Birthday,
				Sex = PosToEngineConverter.ConvertSex(request.Sex),
				RegisteredDate = SystemTime.Now
			};
			// The guest is added before its card so that BindCard compares card owners against
			// this guest's id; a request with neither track nor number registers the guest without
			// a card.
			Repositories.Guest.Add(session, guest);
			BindCard(session, guest, request.CardTrack, request.CardNumber);
		}, Resources.RegisterGuestFailed);

		/// <summary>
		/// Local authorization is tried first; only when it fails and CreateGuestsOnServer is set
		/// does the method ask the main server and authorize once more. A miss returns an
		/// AuthorizeResult with three nulls instead of throwing.
		/// </summary>
		public AuthorizeResult TryFindGuest(AuthData authData) => CallTransactedWrapException(session =>
		{
			var settings = session.GetSingleton<OrganizationSettings>();
			var result = GuestsHelper.TryAuthorizeGuest(session, authData, settings.PosSyncMode == PosSyncMode.Legacy);
			if (!result.Success && settings.GuestsCheckinMode.HasFlag(GuestsCheckinMode.CreateGuestsOnServer))
			{
				// SyncSingleGuest returns without fetching in standalone mode, for an empty
				// credential, within the TTL of an earlier request for the same credential, or
				// when the main server fails, so the retry can simply miss again.
				syncService.SyncSingleGuest(session, authData);
				result = GuestsHelper.TryAuthorizeGuest(session, authData, settings.PosSyncMode == PosSyncMode.Legacy);
			}
			return result.Success
				? new AuthorizeResult(result.Guest.ToDto(GetReferrer(session, result.Guest)), result.CardTrack, result.CardNumber)
				: new AuthorizeResult(null, null, null);
		}, Resources.TryGetGuestOperationFailed);

		/// <summary>
		/// The guest is looked up by normalized phone, and a missing or deleted guest fails with
		/// its own resource message before any card is touched.
		/// </summary>
		public void BindCardToPhone(BindCardToPhoneRequest request) => RunTransactedWrapException(session =>
		{
			var phone = PhoneUtils.Normalize(request.Phone);
			var guest = Repositories.Guest.TryGetByPhone(session, phone, true)
				?? throw new JalneLioException($"Guest with phone {phone} not found.", Resources.GuestNotFound);
			if (guest.IsDeleted)
				throw new JalneLioException($"Guest {guest.Id} is deleted.", Resources.GuestIsDeleted);
			BindCard(session, guest, request.CardTrack, request.CardNumber);
		}, Resources.BindCardToPhoneFailed);

		/// <summary>
		/// Binds a card given by track and number, using the number as the track when the track is
		/// null; only null falls back, so an empty track is looked up as is. Nothing happens when
		/// both are empty. If the track already belongs to this guest, no new card is added.
		/// Example: track null, number 123, no owner, gives a MagnetCard with Track 123 and Number
		/// 123.
		/// </summary>
		private static void BindCard(ISession session, Guest guest, string track, string number)
		{
			if (string.IsNullOrEmpty(track) && string.IsNullOrEmpty(number))
				return;
			// Any card with this number owned by a different guest blocks the bind, even when this
			// guest also owns one with it.
			if (!string.IsNullOrEmpty(number) && Repositories.MagnetCard.GetGuestIdsByNumber(session, number, false).Any(c => c.GuestId != guest.Id))
				throw new JalneLioException($"Card number {number} belongs to another guest.", Resources.BindCardToPhoneFailedCardNumberExists);
			var owner = Repositories.MagnetCard.TryGetGuestIdByTrack(session, track ?? number, false);
			if (owner != null && owner.GuestId != guest.Id)
				throw new JalneLioException($"Card track {track ?? number} belongs to another guest.", Resources.BindCardToPhoneFailedCardTrackExists);
			if (owner == null)
				Repositories.MagnetCard.Add(session, new MagnetCard { Id = Guid.NewGuid(), Guest = guest, Track = track ?? number, Number = number });
		}

		/// <summary>
		/// Authorize rejects a deleted guest first, and then each balance row becomes a WalletInfo
		/// with the program's name and its converted program type.
		/// </summary>
		public UserWalletsResult GetUserWallets(UserWalletsRequest request) => CallTransactedWrapException(session =>
		{
			var guest = Authorize(session, request.AuthData);
			return new UserWalletsResult
			{
				Wallets = Repositories.UserWallet.GetGuestWalletsBalance(session, guest).Select(w => new WalletInfo
				{
					Id = w.Wallet.Id,
					Name = w.Wallet.Program.Name,
					ProgramType = ProgramTypeConverter.ToEngine(w.Wallet.Program.ProgramType).ToDto(),
					Balance = w.Balance
				}).ToArray()
			};
		}, Resources.GetUserWalletsFailed);

		/// <summary>
		/// The reported balance is the stored balance plus the sum of this certificate's
		/// transactions not yet sent. Example: stored 1000 with a not-sent sum of -300 reports 700.
		/// </summary>
		public CertificateInfoResult GetCertificateInfo(CertificateInfoRequest request) => CallTransactedWrapException(session =>
		{
			var certificate = GetCertificate(session, request.CertificateNumber);
			return new CertificateInfoResult
			{
				Number = certificate.Number,
				GuestId = certificate.GuestId,
				Balance = certificate.Balance + Repositories.Transaction.GetNotSentCertificateTransactionsSum(session, certificate),
				IsActivated = certificate.IsActivated,
				IsBlocked = certificate.IsBlocked,
				IsExpired = certificate.IsExpired,
				CanBeUsed = certificate.CanBeUsed
			};
		}, Resources.GetCertificateInfoFailed);

		/// <summary>
		/// Activation only stamps ActivationDate, and a certificate that is already activated
		/// fails. If the series names an activation product code, the request needs an order id
		/// whose order has an item with that code; a certificate with no series or no code
		/// activates on any request.
		/// </summary>
		public void ActivateCertificate(ActivateCertificateRequest request) => RunTransactedWrapException(session =>
		{
			var certificate = GetCertificate(session, request.CertificateNumber);
			if (certificate.IsActivated)
				throw new JalneLioException($"Certificate {certificate.Number} is already activated.", Resources.CertificateIsAlreadyActivated);

			var requiredProduct = certificate.Series?.ActivationProductCode;
			if (!string.IsNullOrEmpty(requiredProduct))
			{
				var order = request.OrderId == null ? null : Repositories.Order.TryGetById(request.OrderId.Value);
				if (order == null || order.Items.All(i => i.ProductCode != requiredProduct))
					throw new JalneLioException($"Order {request.OrderId} has no product {requiredProduct} to activate certificate {certificate.Number}.",
						Resources.OrderDoesntContainProductsRequiredToActivateCertificate);
			}

			certificate.ActivationDate = SystemTime.Now;
			Repositories.Certificate.Update(session, certificate);
		}, Resources.CertificateActivationFailed);

		/// <summary>
		/// Guest and referrer both go through Authorize, so either one being deleted fails, and so
		/// does a guest naming himself. An existing referrer id is overwritten, and the referrer's
		/// info is returned.
		/// </summary>
		public ReferrerInfo SetReferrer(SetReferrerRequest request) => CallTransactedWrapException(session =>
		{
			var guest = Authorize(session, request.GuestAuthData);
			var referrer = Authorize(session, request.ReferrerAuthData);
			if (guest.Id == referrer.Id)
				throw new JalneLioException($"Guest {guest.Id} can't be his own referrer.", Resources.GuestCannotBeOwnReferrer);

			guest.ReferrerId = referrer.Id;
			Repositories.Guest.Update(session, guest);
			return referrer.ToReferrerInfo();
		}, Resources.SetReferrerFailed);

		public ReferrerInfo GetReferrerInfo(AuthData request) =>
			CallTransactedWrapException(session => GetReferrer(session, Authorize(session, request))?.ToReferrerInfo(), Resources.GetReferrerInfoFailed);

		/// <summary>
		/// Unlike TryFindGuest, this path hands the CreateGuestsOnServer flag and the sync service
		/// to GuestsHelper.AuthorizeGuest and takes the Guest from its result; a guest marked
		/// deleted is rejected with GuestIsDeleted.
		/// </summary>
		private Guest Authorize(ISession session, AuthData authData)
		{
			var settings = session.GetSingleton<OrganizationSettings>();
			var guest = GuestsHelper.AuthorizeGuest(session, authData, settings.PosSyncMode == PosSyncMode.Legacy,
				settings.GuestsCheckinMode.HasFlag(GuestsCheckinMode.CreateGuestsOnServer), syncService).Guest;
			return guest.IsDeleted ? throw new JalneLioException($"Guest {guest.Id} is deleted.", Resources.GuestIsDeleted) : guest;
		}

		/// <summary>
		/// Returns null when no referrer id is stored, which GetReferrerInfo passes on as a null
		/// ReferrerInfo.
		/// </summary>
		private static Guest GetReferrer(ISession session, Guest guest) =>
			guest.ReferrerId == null ? null : Repositories.Guest.GetById(session, guest.ReferrerId.Value);

		/// <summary>
		/// A missing certificate fails with its number formatted into the resource message.
		/// </summary>
		private static Domain.BO.Certificate.Certificate GetCertificate(ISession session, string number) =>
			Repositories.Certificate.TryGetByNumber(session, number)
			?? throw new JalneLioException($"Certificate with number {number} not found.", string.Format(Resources.CertificateWithNumberNotFound, number));
	}
}
