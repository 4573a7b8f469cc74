/*
 * Finds a guest from one credential string by trying the scopes enabled in AuthData in a fixed
 * order: card track (rewritten by card masks first), card number, face id, certificate number,
 * phone and email. The first scope that finds a guest returns a successful AuthGuestResult. Each
 * scope that misses adds its reason label, and these labels form the failure message.
 * AuthorizeGuest wraps this: on failure it can ask the sync service to pull the single guest and
 * try once more, and otherwise it throws a fault.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Domain.BO.Certificate;
using Quarimex.Pos.Domain.BO.Guests;
using Quarimex.Pos.Host.Properties;
using iikoBiz.Common.Services;
using midaRex.Pos.Synchronization.Services;
using jalneLio.Common;
using jalneLio.Common.Domain.Utils;
using jalneLio.Common.Logging;
using jalneLio.Service.Contracts.Front.Exceptions;
using NHibernate;

namespace Quarimex.Pos.Host
{
    public static class GuestsHelper
    {
        private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(GuestsHelper));

        public static AuthGuestResult TryAuthorizeGuest(ISession session, AuthData authData, bool searchByPhoneIgnoreScope)
        {
            if(session == null)
            {
                throw new System.ArgumentNullException(nameof(session));
            }
            if (authData == null)
            {
                throw new System.ArgumentNullException(nameof(authData));
            }

            var errorReasons = new List<string>();
            var notFoundMessage = new StringBuilder();

            if (authData.SearchScope.HasFlag(UserSearchScope.ByMagnetCard))
            {
                // Tries to turn the raw track into a masked form using the stored card masks
                // before looking up the card.
                var maskedCardTrack = TryGetCardTrackByMask(session, authData.Credential);
                GuestIdWithCard? guestIdWithCard = null;
                if (!maskedCardTrack.IsNullOrEmpty())
                {
                    guestIdWithCard = Repositories.MagnetCard.TryGetGuestIdByTrack(session, maskedCardTrack, false);
                    if (guestIdWithCard != null)
                    {
                        Log.Debug("Credential is changed by card mask.");
                        // Changes the caller's AuthData, so every later scope and any retry in
                        // AuthorizeGuest uses the masked track rather than the raw one.
                        authData.Credential = maskedCardTrack;
                    }
                }

                // If the masked track found nothing, or no mask matched, the raw credential is
                // looked up as a track.
                guestIdWithCard = guestIdWithCard ?? Repositories.MagnetCard.TryGetGuestIdByTrack(session, authData.Credential, false);
                if (guestIdWithCard != null)
                {
                    return new AuthGuestResult(Repositories.Guest.GetById(session, guestIdWithCard.GuestId), authData.Credential,
                        AuthType.ByMagnetCard, authData.Credential, guestIdWithCard.Number);
                }
                errorReasons.Add(Resources.ByCardTrack);
            }

            if (authData.SearchScope.HasFlag(UserSearchScope.ByMagnetCardNumber))
            {
                IList<GuestIdWithCard> guestIds = Repositories.MagnetCard.GetGuestIdsByNumber(session, authData.Credential, false);
                // Only a single match authorizes. Zero matches fall through to the next scope, and
                // more than one records an ambiguity message.
                if(guestIds.Count == 1)
                {
                    var guestIdWithCard = guestIds.Single();
                    return new AuthGuestResult(Repositories.Guest.GetById(session, guestIdWithCard.GuestId), authData.Credential,
                        AuthType.ByMagnetCardNumber, guestIdWithCard.Track, guestIdWithCard.Number);
                }

                if(guestIds.Count > 1)
                {
                    // A non-empty message here stops the generic not-found text at the end from
                    // being added, so ambiguity is the error reported.
                    notFoundMessage.AppendFormat(Resources.AmbiguousGuestByCardNumber, authData.Credential);
                }

                errorReasons.Add(Resources.ByCardNumber);
            }


            if (authData.SearchScope.HasFlag(UserSearchScope.ByFindFaceId))
            {
                var guest = Repositories.Guest.TryGetByFindFaceId(session, authData.Credential);

                if (guest != null)
                {
                    return new AuthGuestResult(guest, authData.Credential, AuthType.ByFindFaceId);
                }
                errorReasons.Add(Resources.ByUserFindFaceId);
            }

            if (authData.SearchScope.HasFlag(UserSearchScope.ByCertificateNumber))
            {
                Certificate? certificate = Repositories.Certificate.TryGetByNumber(session, authData.Credential);

                // A certificate counts only if it exists and is linked to a guest; an unlinked
                // certificate is treated as a miss.
                if (certificate is { GuestId: { } })
                {
                    return new AuthGuestResult(Repositories.Guest.GetById(session, certificate.GuestId.Value), authData.Credential,
                       AuthType.ByCertificateNumber);
                }
                errorReasons.Add(Resources.ByCertificateNumber);
            }

            // The caller's flag can force the phone search even when the scope leaves it out.
            if (searchByPhoneIgnoreScope || authData.SearchScope.HasFlag(UserSearchScope.ByPhoneNumber))
            {
                string normalizedCredential = PhoneUtils.Normalize(authData.Credential);
                var guest = Repositories.Guest.TryGetByPhone(session, normalizedCredential, false);
                if (guest != null)
                {
                    // The normalized phone, not the raw input, is returned as the credential.
                    return new AuthGuestResult(guest, normalizedCredential, AuthType.ByPhoneNumber);
                }
                errorReasons.Add(Resources.ByUserPhoneNumber);
            }

            if (authData.SearchScope.HasFlag(UserSearchScope.ByEmail))
            {
                var guest = Repositories.Guest.TryGetByEmail(session, authData.Credential);
                if (guest != null)
                {
                    return new AuthGuestResult(guest, authData.Credential, AuthType.ByEmail);
                }
                errorReasons.Add(Resources.ByEmail);
            }

            if (notFoundMessage.Length == 0)
            {
                // Joins the reasons of the scopes tried, e.g. card track and email misses give
                // "<track reason>/<email reason>", and formats them with the credential.
                notFoundMessage.AppendFormat(Resources.UserNotFoundWithinSearchScope, string.Join("/", errorReasons), authData.Credential);
            }
            return new AuthGuestResult(notFoundMessage.ToString());
        }

        public static AuthGuestResult AuthorizeGuest(ISession session, AuthData authData, bool searchByPhoneIgnoreScope, bool checkMainForMissingGuests, UniformSynchronizeService syncService)
        {
            AuthGuestResult result = TryAuthorizeGuest(session, authData, searchByPhoneIgnoreScope);

            if (result.Success)
            {
                return result;
            }

            if (checkMainForMissingGuests)
            {
                syncService.SyncSingleGuest(session, authData);

                // Passing false bounds the recursion to one retry after the sync; a second failure
                // throws below.
                return AuthorizeGuest(session, authData, searchByPhoneIgnoreScope, checkMainForMissingGuests: false, syncService);
            }

            throw new JalneLioException(result.ErrorMessage, result.ErrorMessage,
                jalneLio.Service.Contracts.Front.Exceptions.JalneLioFaultReason.UserAuthorizationFailed);
        }

        private static string? TryGetCardTrackByMask(ISession session, string cardTrack)
        {
            // A null or blank track means no mask lookup.
            if (cardTrack.IsNullOrWhiteSpace()) { return null; }

            // Only non-deleted masks are tried, in repository order, and the first mask giving a
            // non-blank result wins.
            var masks = Repositories.CardMask.GetAll(session).Where(m => !m.IsDeleted).ToList();

            if (masks.Count == 0) { return null; }

            // Trimming happens before the length comparison in TryApplyMask, so padded input can
            // still match a mask.
            cardTrack = cardTrack.Trim();

            foreach (var mask in masks.Select(m => m.Mask))
            {
                string? maskedResult = TryApplyMask(mask, cardTrack);
                if (!maskedResult.IsNullOrWhiteSpace())
                {
                    Log.Info($"Card track is matched by mask '{mask}'");
                    return maskedResult;
                }
            }

            return null;
        }

        /// <summary>
        /// Lengths must be equal. A '*' position is skipped, an 'N' position copies the track
        /// character, and any other mask character must match exactly. Example: mask "12NN*" with
        /// track "12345" gives "34", and track "13345" gives null.
        /// </summary>
        private static string? TryApplyMask(string cardMask, string cardTrack)
        {
            if(cardMask.Length != cardTrack.Length) { return null; }

            var stringBuilder = new StringBuilder();

            for(int i = 0; i < cardMask.Length; i++)
            {
                if(cardMask[i] != '*')
                {
                    if(cardMask[i] == 'N')
                    {
                        stringBuilder.Append(cardTrack[i]);
                    }
                    else if(cardTrack[i] != cardMask[i])
                    {
                        return null;
                    }
                }
            }

            // A mask with no 'N' gives an empty string on a match, which TryGetCardTrackByMask
            // treats as no match.
            return stringBuilder.ToString();
        }
    }
}
