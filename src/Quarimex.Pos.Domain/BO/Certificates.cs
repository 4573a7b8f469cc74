using System;
using jalneLio.Common;
using jalneLio.Common.Domain.BO.DB;

namespace Quarimex.Pos.Domain.BO.Certificate
{
	public enum CertificateType
	{
		Nominal = 0,
		Series = 1
	}

	// stored in the certificate's row
	public class CertificateSeries
	{
		public Guid Id { get; set; }

		// the product that an order must hold to activate a certificate of the series
		public string ActivationProductCode { get; set; }
	}

	public class Certificate : Entity
	{
		public string Number { get; set; }

		public CertificateSeries Series { get; set; }

		public CertificateType CertificateType { get; set; }

		public decimal Balance { get; set; }

		public Guid? GuestId { get; set; }

		// the owner on the main server; GuestId stays null until that guest is here
		public Guid? MainServerGuestId { get; set; }

		public DateTime? ActivationDate { get; set; }

		public DateTime? ExpirationDate { get; set; }

		public bool IsBlocked { get; set; }

		public DateTime? BlockDate { get; set; }

		public string BlockReason { get; set; }

		public bool IsDeleted { get; set; }

		public bool IsActivated => ActivationDate != null;

		public bool IsExpired => ExpirationDate != null && ExpirationDate < SystemTime.Now;

		public bool CanBeUsed => !IsDeleted && !IsBlocked && !IsExpired && IsActivated && Balance > decimal.Zero;

		public string GuestIdForLog => GuestId?.ToString() ?? (MainServerGuestId == null ? "none" : "main server's " + MainServerGuestId);

		public override string ToString() => $"{Number} ({Id})";
	}
}

namespace Quarimex.Pos.Domain.BO.Coupon
{
	// stored in the coupon's row
	public class CouponSeries
	{
		public Guid Id { get; set; }
	}

	public class Coupon : Entity
	{
		public string Number { get; set; }

		public CouponSeries Series { get; set; }

		public bool Reusable { get; set; }

		public DateTime? WhenActivated { get; set; }

		public bool IsDeleted { get; set; }
	}
}
