/*
 * Refreshes a stored POS order from an incoming order DTO and can rebind it to the guest found by
 * authentication. UpdateFromDto overwrites the times, number, sums and items from the DTO, then
 * passes any authentication result on to UpdateGuest. UpdateGuest changes the binding only on a
 * successful result, and it logs when an already bound guest is replaced.
 */
using System.Linq;
using Quarimex.Pos.Converters;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain.BO.Guests;
using jalneLio.Common;
using jalneLio.Common.Logging;
using Resto.Framework.Common;

namespace Quarimex.Pos.Host.Extensions
{
	public static class PosOrderExtensions
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(PosOrderExtensions));

		public static void UpdateFromDto(this Domain.BO.PosOrder order,
			Contracts.Data.Order dto,
			AuthGuestResult authGuestResult,
			DiscountsMode requestDiscountsMode)
		{
			order.CloseTime = dto.CloseTime;
			// The DTO items are converted with the order's id and its current items passed in, and
			// the result replaces the collection's contents.
			order.Items.Set(dto.Items.ToBo(order.Id, order.Items.ToArray()));
			order.Number = dto.Number;
			order.OpenTime = dto.OpenTime;
			order.PointOfSaleGroupName = dto.PointOfSaleGroupName;
			order.Sum = dto.Sum;
			order.SumAfterDiscount = dto.SumAfterDiscount;
			// Falls back to an item's single-discount sum when its all-discounts sum is null. For
			// example, an item with null and 90 plus an item with 70 gives 160.
			order.SumAfterAllDiscounts = dto.Items.Sum(i => i.SumAfterAllDiscounts ?? i.SumAfterDiscount);
			// The flag can only switch the mode to computed; without it the order keeps its
			// current mode.
			order.DiscountsMode = requestDiscountsMode.HasFlag(DiscountsMode.UseComputed) ? Domain.BO.DiscountsMode.UseComputed : order.DiscountsMode;

			if (authGuestResult != null)
			{
				UpdateGuest(order, authGuestResult);
			}
		}

		public static void UpdateGuest(this Domain.BO.PosOrder order, AuthGuestResult authGuestResult)
		{
			if (!authGuestResult.Success)
			{
				return;
			}

			var newGuest = authGuestResult.Guest;
			var newAuthCredential = authGuestResult.AuthCredential;
			var newAuthType = authGuestResult.AuthType;

			// A first binding copies guest, credential and auth type. Re-authenticating the same
			// guest changes nothing, not even the credential.
			if (order.GuestId == null)
			{
				order.GuestId = newGuest.Id;
				order.AuthCredential = newAuthCredential;
				order.AuthType = newAuthType;
			}
			else if (order.GuestId != newGuest.Id)
			{
				Log.InfoFormat("Updating order's guest binding. Order id {0}. Before: {1} ({2}:{3}), after: {4} ({5}:{6}).", 
					order.Id, 
					order.GuestId, order.AuthType, order.AuthCredential,
					newGuest, newAuthType, newAuthCredential);

				order.GuestId = newGuest.Id;
				order.AuthCredential = newAuthCredential;
				order.AuthType = newAuthType;
			}
		}
	}
}
