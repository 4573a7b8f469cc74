/*
 * Copies seven delivery fields from a source delivery onto a destination delivery in place. Each
 * field is compared first and assigned only when it differs, and the method reports whether any
 * assignment happened.
 */
using System;

namespace Quarimex.Pos.Host.Extensions
{
	public static class DeliveryExtensions
	{
		public static bool Update(this Domain.BO.Deliveries.Delivery destination, Domain.BO.Deliveries.Delivery source)
		{
			// The source is checked before the destination, so a call where both are null reports
			// the source argument. Either check throws before any field is touched.
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}
			if (destination == null)
			{
				throw new ArgumentNullException("destination");
			}

			// Stays false when every compared field already matches, so equal deliveries return
			// false and nothing is assigned.
			var isChanged = false;
			if (destination.SourceKey != source.SourceKey)
			{
				destination.SourceKey = source.SourceKey;
				isChanged = true;
			}
			if (destination.MarketingSource != source.MarketingSource)
			{
				destination.MarketingSource = source.MarketingSource;
				isChanged = true;
			}
			if (destination.DeliveryDate != source.DeliveryDate)
			{
				destination.DeliveryDate = source.DeliveryDate;
				isChanged = true;
			}
			if (destination.DeliveryType != source.DeliveryType)
			{
				destination.DeliveryType = source.DeliveryType;
				isChanged = true;
			}
			if (destination.Region != source.Region)
			{
				destination.Region = source.Region;
				isChanged = true;
			}
			if (destination.Street != source.Street)
			{
				destination.Street = source.Street;
				isChanged = true;
			}
			if (destination.City != source.City)
			{
				destination.City = source.City;
				isChanged = true;
			}
			

			return isChanged;
		}
	}
}
