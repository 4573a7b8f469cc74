/*
 * Guest-side requests and results of IQuarimexGuestsService: registering a guest, binding a card
 * to a phone, wallets, certificates and referrers. Guests are found through AuthData, which pairs
 * a credential with the UserSearchScope flags that say how to read it. ReferrerInfo is what
 * GuestConverter.ToReferrerInfo builds from a domain guest.
 */
using System;

namespace Quarimex.Pos.Contracts.Data.Guests
{
	public class RegisterGuestRequest
	{
		public string Phone { get; set; }

		public string Name { get; set; }

		public string LastName { get; set; }

		public string Email { get; set; }

		/// <summary>
		/// Null when the birthday was not given.
		/// </summary>
		public DateTime? Birthday { get; set; }

		/// <summary>
		/// Nullable, so "not given" differs from Sex.NotSpecified.
		/// </summary>
		public Sex? Sex { get; set; }

		/// <summary>
		/// A card can be given by its track, its number or both.
		/// </summary>
		public string CardTrack { get; set; }

		public string CardNumber { get; set; }
	}

	public class BindCardToPhoneRequest
	{
		public string Phone { get; set; }

		public string CardTrack { get; set; }

		public string CardNumber { get; set; }
	}

	public class UserWalletsRequest
	{
		/// <summary>
		/// Identifies the guest whose wallets are returned.
		/// </summary>
		public AuthData AuthData { get; set; }
	}

	public class WalletInfo
	{
		public Guid Id { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// Lets the caller tell bonus, gift, combined and certificate balances apart.
		/// </summary>
		public ProgramType ProgramType { get; set; }

		public decimal Balance { get; set; }
	}

	public class UserWalletsResult
	{
		public WalletInfo[] Wallets { get; set; }
	}

	public class CertificateInfoRequest
	{
		public string CertificateNumber { get; set; }
	}

	public class CertificateInfoResult
	{
		public string Number { get; set; }

		public decimal Balance { get; set; }

		public bool IsActivated { get; set; }

		public bool IsBlocked { get; set; }

		public bool IsExpired { get; set; }

		/// <summary>
		/// A summary flag sent alongside the separate IsActivated, IsBlocked and IsExpired flags.
		/// </summary>
		public bool CanBeUsed { get; set; }

		/// <summary>
		/// Null when the certificate has no guest.
		/// </summary>
		public Guid? GuestId { get; set; }
	}

	public class ActivateCertificateRequest
	{
		public string CertificateNumber { get; set; }
		/// <summary>
		/// Optional; null activates the certificate without an order.
		/// </summary>
		public Guid? OrderId { get; set; }
	}

	/// <summary>
	/// Both sides are found through their own AuthData; SetReferrer returns the referrer it set.
	/// </summary>
	public class SetReferrerRequest
	{
		public AuthData GuestAuthData { get; set; }

		public AuthData ReferrerAuthData { get; set; }
	}

	/// <summary>
	/// Filled by GuestConverter.ToReferrerInfo with the guest's Id, names and phone only.
	/// </summary>
	public class ReferrerInfo
	{
		public Guid Id { get; set; }

		public string Name { get; set; }

		public string LastName { get; set; }

		public string Phone { get; set; }
	}
}
