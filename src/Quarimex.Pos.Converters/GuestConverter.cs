/*
 * Builds contract guest data from the domain Guest and the engine's Guest. Enums cross layers
 * through ConvertByName. It calls Enum.Parse on the value's name, so Sex.Female becomes the
 * contract's Female, and a name missing in the target throws.
 */
using System;
using System.Linq;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Contracts.Data.Guests;

namespace Quarimex.Pos.Converters
{
	public static class GuestConverter
	{
		/// <summary>
		/// A null referrer gives a null Referrer; otherwise ToReferrerInfo fills it.
		/// </summary>
		public static UserData ToDto(this Domain.BO.Guest guest, Domain.BO.Guest referrer) =>
			new UserData
			{
				Id = guest.Id,
				Name = guest.Name,
				LastName = guest.LastName,
				Phone = guest.Phone,
				Email = guest.Email,
				Sex = guest.Sex.ConvertByName<Sex>(),
				Birthday = guest.Birthday,
				Referrer = referrer?.ToReferrerInfo()
			};

		/// <summary>
		/// Copies only Id, names and phone.
		/// </summary>
		public static ReferrerInfo ToReferrerInfo(this Domain.BO.Guest guest) =>
			new ReferrerInfo { Id = guest.Id, Name = guest.Name, LastName = guest.LastName, Phone = guest.Phone };

		/// <summary>
		/// Sends no Phone, Email or Referrer; categories become GuestCategoryInfo pairs of Id and
		/// Name.
		/// </summary>
		public static UserData ToDto(this LoyaltyProgramEngine.Context.Guest guest) =>
			new UserData
			{
				Id = guest.Id,
				Name = guest.Name,
				LastName = guest.LastName,
				Sex = guest.Sex.ConvertByName<Sex>(),
				Birthday = guest.Birthday,
				Categories = guest.Categories.Select(c => new GuestCategoryInfo { Id = c.Id, Name = c.Name }).ToArray()
			};

		// Перечисления контрактов, домена и движка совпадают по именам значений.
		public static T ConvertByName<T>(this Enum value) where T : struct => (T)Enum.Parse(typeof(T), value.ToString());
	}
}
