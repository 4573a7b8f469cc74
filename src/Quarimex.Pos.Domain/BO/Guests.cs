/*
 * Domain guests and their links: categories through GuestCategoryBinding, magnetic cards, and card
 * masks. AuthGuestResult is the outcome of finding a guest. It holds either the guest and how it
 * was found, or an error message.
 */
using System;
using jalneLio.Common.Domain.BO.DB;

namespace Quarimex.Pos.Domain.BO
{
	/// <summary>
	/// Names match the contract Sex, because GuestConverter converts by name.
	/// </summary>
	public enum Sex
	{
		NotSpecified = 0,
		Male = 1,
		Female = 2
	}

	public class Guest : Entity
	{
		public string Name { get; set; }

		public string LastName { get; set; }

		public Sex Sex { get; set; }

		public DateTime? Birthday { get; set; }

		public string Phone { get; set; }

		public string Email { get; set; }

		public string FindFaceId { get; set; }

		/// <summary>
		/// The referring guest's Id; ToDto takes that referrer as a separate Guest.
		/// </summary>
		public Guid? ReferrerId { get; set; }

		public DateTime? RegisteredDate { get; set; }

		public DateTime? FirstOrderDate { get; set; }

		public DateTime? LastProcessedOrderDate { get; set; }

		/// <summary>
		/// Flags the guest as deleted while the row stays.
		/// </summary>
		public bool IsDeleted { get; set; }

		public override string ToString() => $"{Name} {LastName} ({Id})";
	}

	public class GuestCategory : Entity
	{
		public string Name { get; set; }

		public bool IsDeleted { get; set; }
	}

	/// <summary>
	/// Links one guest to one category; a guest can have several bindings.
	/// </summary>
	public class GuestCategoryBinding : Entity
	{
		public Guest Guest { get; set; }

		public GuestCategory GuestCategory { get; set; }
	}

	/// <summary>
	/// A card belongs to one guest and can have a track, a number or both.
	/// </summary>
	public class MagnetCard : Entity
	{
		public Guest Guest { get; set; }

		public string Track { get; set; }

		public string Number { get; set; }

		public bool IsDeleted { get; set; }
	}

	public class CardMask : Entity
	{
		public string Mask { get; set; }

		public bool IsDeleted { get; set; }
	}
}

namespace Quarimex.Pos.Domain.BO.Guests
{
	public class GuestIdWithCard
	{
		public Guid GuestId { get; set; }

		public string Track { get; set; }

		public string Number { get; set; }
	}

	/// <summary>
	/// Success depends on Guest alone. The error constructor leaves Guest null, and so does a
	/// success constructor given a null guest.
	/// </summary>
	public class AuthGuestResult
	{
		public AuthGuestResult(Guest guest, string authCredential, AuthType authType, string cardTrack = null, string cardNumber = null)
		{
			Guest = guest;
			AuthCredential = authCredential;
			AuthType = authType;
			CardTrack = cardTrack;
			CardNumber = cardNumber;
		}

		public AuthGuestResult(string errorMessage)
		{
			ErrorMessage = errorMessage;
		}

		public bool Success => Guest != null;

		public string ErrorMessage { get; }

		public Guest Guest { get; }

		public string AuthCredential { get; }

		public AuthType AuthType { get; }

		public string CardTrack { get; }

		public string CardNumber { get; }

		/// <summary>
		/// Gives e.g. "guest First Last (id) by Phone 'credential'" on success, else ErrorMessage.
		/// </summary>
		public override string ToString() => Success ? $"guest {Guest} by {AuthType} '{AuthCredential}'" : ErrorMessage;
	}
}
