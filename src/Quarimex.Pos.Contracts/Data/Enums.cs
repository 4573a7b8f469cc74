/*
 * Enums shared by the contracts. Several of them convert to domain or engine enums by value name,
 * so renaming a value changes that conversion.
 */
using System;

namespace Quarimex.Pos.Contracts.Data
{
	/// <summary>
	/// Flags: UseComputed and ManualRepriceItems can be combined, e.g. 1 | 2 = 3.
	/// </summary>
	[Flags]
	public enum DiscountsMode
	{
		None = 0,
		UseComputed = 1,
		ManualRepriceItems = 2
	}

	// None asks for no cheque text (the engine's Undefined); PrintChequeByRequest prints as with the bill.
	public enum ChequeGenerationMode
	{
		Undefined = 0,
		PostPaid = 1,
		PrePaid = 2,
		PaidFromBonus = 3,
		None = Undefined,
		PrintChequeByRequest = PostPaid
	}

	/// <summary>
	/// Each scope is its own bit, so scopes combine; for example ByPhoneNumber | ByEmail = 5
	/// searches both ways.
	/// </summary>
	[Flags]
	public enum UserSearchScope
	{
		ByPhoneNumber = 1,
		ByMagnetCard = 2,
		ByEmail = 4,
		ByMagnetCardNumber = 8,
		ByFindFaceId = 16,
		ByCertificateNumber = 32
	}

	public enum ProgramType
	{
		BonusProgram = 0,
		Gifts = 1,
		Combined = 2,
		Certificate = 3
	}

	public enum Sex
	{
		NotSpecified = 0,
		Male = 1,
		Female = 2
	}

	/// <summary>
	/// Tells how ComboSpecification.PriceModification is read.
	/// </summary>
	public enum PriceModificationType
	{
		FixedPrice = 0,
		DiscountSum = 1,
		DiscountPercent = 2
	}
}
