/*
 * Maps POS domain objects and contract DTOs onto loyalty engine context types. Each enum mapper
 * handles its known members explicitly and throws on anything else. ConvertOrder first rewrites
 * combo fields on the order's own items and only then converts them. ConvertGuest and GetBindings
 * query the NHibernate session through repositories, so they need a usable session. GetBindings
 * loads campaigns, programs and wallets once, then groups the bindings of campaigns active on a
 * date by section.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Quarimex.Pos.Domain.BO;
using Quarimex.Pos.Converters;
using LoyaltyProgramEngine;
using LoyaltyProgramEngine.Context;
using NHibernate;
using Resto.Framework.Common;
using Resto.Framework.Common.Currency;
using ChequeGenerationMode = LoyaltyProgramEngine.Context.ChequeGenerationMode;
using OrderItem = Quarimex.Pos.Contracts.Data.OrderItem;

namespace Quarimex.Pos.Host.Converter
{
	internal static class PosToEngineConverter
	{
		#region Organization

		/// <summary>
		/// The currency is looked up from the organization's ISO name, and the minimum denomination
		/// is passed through unchanged.
		/// </summary>
		public static LoyaltyProgramEngine.Context.Organization ConvertOrganization(OrganizationSettings organizationSettings) {
			return new LoyaltyProgramEngine.Context.Organization(
				organizationSettings.Name,
				JalneLioCurrencyHelper.GetCurrencyByIsoName(organizationSettings.CurrencyIsoName),
				organizationSettings.MinimumDenomination);
		}

		#endregion

		#region Delivery

		/// <summary>
		/// A null order is a caller error, but an order without a delivery is normal and yields
		/// null for the engine.
		/// </summary>
		public static Delivery GetDelivery(PosOrder order) {
			if (order == null) {
				throw new ArgumentNullException("order");
			}

			Quarimex.Pos.Domain.BO.Deliveries.Delivery delivery = order.Delivery;

			if (delivery == null) {
				return null;
			}

			return new Delivery {
				DeliveryDate = delivery.DeliveryDate,
				DeliveryType = ConvertDeliveryType(delivery.DeliveryType),
				Street = delivery.Street,
				City = delivery.City,
				Region = delivery.Region,
				SourceKey = delivery.SourceKey,
				MarketingSource = delivery.MarketingSource
			};
		}

		private static DeliveryType ConvertDeliveryType(Quarimex.Pos.Domain.BO.Deliveries.DeliveryType deliveryType) {
			switch (deliveryType) {
				case Quarimex.Pos.Domain.BO.Deliveries.DeliveryType.Courier:
					return DeliveryType.Courier;
				case Quarimex.Pos.Domain.BO.Deliveries.DeliveryType.Client:
					return DeliveryType.Client;
				default:
					throw new InvalidEnumArgumentException("deliveryType", (int)deliveryType, typeof(Quarimex.Pos.Domain.BO.Deliveries.DeliveryType));
			}
		}

		/// <summary>
		/// Contract and engine names differ here: PostPaid maps to WithBill and PrePaid maps to
		/// PrePayment.
		/// </summary>
		public static ChequeGenerationMode ConvertChequeGenerationMode(Quarimex.Pos.Contracts.Data.ChequeGenerationMode chequeGenerationMode) {
			switch (chequeGenerationMode) {
				case Quarimex.Pos.Contracts.Data.ChequeGenerationMode.Undefined:
					return ChequeGenerationMode.Undefined;
				case Quarimex.Pos.Contracts.Data.ChequeGenerationMode.PostPaid:
					return ChequeGenerationMode.WithBill;
				case Quarimex.Pos.Contracts.Data.ChequeGenerationMode.PrePaid:
					return ChequeGenerationMode.PrePayment;
				case Quarimex.Pos.Contracts.Data.ChequeGenerationMode.PaidFromBonus:
					return ChequeGenerationMode.PaidFromBonus;
				default:
					throw new InvalidEnumArgumentException("chequeGenerationMode", (int)chequeGenerationMode, typeof(Quarimex.Pos.Contracts.Data.ChequeGenerationMode));
			}
		}

		#endregion

		#region Order item

		/// <summary>
		/// Builds an engine item from a contract DTO. A missing Id gets a fresh Guid, so converting
		/// the same DTO twice yields different ids. The final 0m fills the position where
		/// ConvertOrderItem passes SumPaidByBonuses, so DTO-sourced items always carry zero there.
		/// </summary>
		public static LoyaltyProgramEngine.Context.OrderItem FromDto(Quarimex.Pos.Contracts.Data.OrderItem orderItem) {
			Quarimex.Pos.Contracts.Data.OrderItem.ComboItemInformation comboInformation = orderItem.ComboInformation;
			LoyaltyProgramEngine.Context.OrderItem.ComboItemInformation combo = comboInformation != null ?
				new LoyaltyProgramEngine.Context.OrderItem.ComboItemInformation(comboInformation.ComboId, comboInformation.ComboSourceId, comboInformation.GroupId) : null;

			LoyaltyProgramEngine.Context.OrderItem.OrderItemType itemType = FromDto(orderItem.ItemType);

			return new LoyaltyProgramEngine.Context.OrderItem(
				itemType,
				orderItem.Id ?? Guid.NewGuid(),
				orderItem.ParentId,
				combo,
				orderItem.ProductCode,
				orderItem.ProductName,
				orderItem.ProductCategory,
				orderItem.Size,
				orderItem.Amount,
				orderItem.SumAfterDiscount,
				orderItem.Comment,
				orderItem.PrintTime,
				orderItem.SumAfterAllDiscounts,
				0m);
		}

		/// <summary>
		/// Mirrors ConvertItemType for the contract enum, but it throws ArgumentOutOfRangeException
		/// instead of NotSupportedException.
		/// </summary>
		private static LoyaltyProgramEngine.Context.OrderItem.OrderItemType FromDto(OrderItem.OrderItemType source) {
			switch (source) {
				case OrderItem.OrderItemType.Product:
					return LoyaltyProgramEngine.Context.OrderItem.OrderItemType.Product;
				case OrderItem.OrderItemType.Compound:
					return LoyaltyProgramEngine.Context.OrderItem.OrderItemType.Compound;
				case OrderItem.OrderItemType.Dish:
					return LoyaltyProgramEngine.Context.OrderItem.OrderItemType.Dish;
				case OrderItem.OrderItemType.Modifier:
					return LoyaltyProgramEngine.Context.OrderItem.OrderItemType.Modifier;
				default:
					throw new ArgumentOutOfRangeException("source");
			}
		}

		#endregion

		#region Guest

		public static LoyaltyProgramEngine.Context.Guest ConvertGuest(ISession session, Quarimex.Pos.Domain.BO.Guest guest) {
			// ToList materializes the category query immediately, while the session is in use,
			// instead of leaving a deferred query inside the engine guest.
			var categories = Domain.Repositories.GuestCategoryBinding.GetByGuest(session, guest, false).Select(gcb => ConvertGuestCategory(gcb.GuestCategory))
				.ToList();

			return new LoyaltyProgramEngine.Context.Guest(
				guest.Id,
				guest.ReferrerId,
				guest.Name,
				guest.LastName,
				ConvertSex(guest.Sex),
				guest.Birthday,
				guest.LastProcessedOrderDate,
				categories,
				guest.RegisteredDate, 
				guest.FirstOrderDate);
		}

		private static LoyaltyProgramEngine.Context.GuestCategory ConvertGuestCategory(Quarimex.Pos.Domain.BO.GuestCategory category) {
			return new LoyaltyProgramEngine.Context.GuestCategory(category.Id, category.Name);
		}

		private static LoyaltyProgramEngine.Context.Sex ConvertSex(Quarimex.Pos.Domain.BO.Sex sex) {
			switch (sex) {
				case Quarimex.Pos.Domain.BO.Sex.NotSpecified:
					return LoyaltyProgramEngine.Context.Sex.NotSpecified;
				case Quarimex.Pos.Domain.BO.Sex.Male:
					return LoyaltyProgramEngine.Context.Sex.Male;
				case Quarimex.Pos.Domain.BO.Sex.Female:
					return LoyaltyProgramEngine.Context.Sex.Female;
				default:
					throw new ArgumentOutOfRangeException(string.Format("Unexpected sex: {0}", sex));
			}
		}

		/// <summary>
		/// A null sex from the contract is treated the same as NotSpecified.
		/// </summary>
		public static Domain.BO.Sex ConvertSex(Contracts.Data.Sex? sex) {
			switch (sex) {
				case null:
				case Contracts.Data.Sex.NotSpecified:
					return Domain.BO.Sex.NotSpecified;
				case Contracts.Data.Sex.Male:
					return Domain.BO.Sex.Male;
				case Contracts.Data.Sex.Female:
					return Domain.BO.Sex.Female;
				default:
					throw new ArgumentOutOfRangeException(string.Format("Unexpected sex: {0}", sex));
			}
		}

		#endregion

		#region Order

		private static LoyaltyProgramEngine.Context.AuthType ConvertAuthType(Quarimex.Pos.Domain.BO.AuthType authType) {
			switch (authType) {
				case Quarimex.Pos.Domain.BO.AuthType.NotSpecified:
					return LoyaltyProgramEngine.Context.AuthType.NotSpecified;
				case Quarimex.Pos.Domain.BO.AuthType.Phone:
					return LoyaltyProgramEngine.Context.AuthType.Phone;
				case Quarimex.Pos.Domain.BO.AuthType.Email:
					return LoyaltyProgramEngine.Context.AuthType.Email;
				case Quarimex.Pos.Domain.BO.AuthType.Card:
					return LoyaltyProgramEngine.Context.AuthType.Card;
				case Quarimex.Pos.Domain.BO.AuthType.Vk:
					return LoyaltyProgramEngine.Context.AuthType.Vk;
				case Quarimex.Pos.Domain.BO.AuthType.Facebook:
					return LoyaltyProgramEngine.Context.AuthType.Facebook;
				case Quarimex.Pos.Domain.BO.AuthType.Odnoklassniki:
					return LoyaltyProgramEngine.Context.AuthType.Odnoklassniki;
				default:
					throw new ArgumentOutOfRangeException(string.Format("Unexpected authType: {0}", authType));
			}
		}

		/// <summary>
		/// Propagates combo data in place on the domain items. Take each item with all three combo
		/// fields set, call it S. Every Modifier or Dish that shares S's parent, or whose parent is
		/// S, gets S's ComboId, ComboSourceId and ComboGroupId. Example: compound C with combo X
		/// and modifier M whose ParentId is C's Id; M receives X. When several sources match the
		/// same item, the one enumerated last wins.
		/// </summary>
		private static void ConvertComboInformation(PosOrder order) {
			var compoundsAndModifiersWithCombo = order.Items.Where(oi => oi.ComboId.HasValue && oi.ComboSourceId.HasValue && oi.ComboGroupId.HasValue);
			
			foreach (var orderItem in compoundsAndModifiersWithCombo) {
				foreach (var item in order.Items
					.Where(item => item.ItemType.In(Domain.BO.OrderItem.OrderItemType.Modifier, Domain.BO.OrderItem.OrderItemType.Dish) && (item.ParentId == orderItem.ParentId || item.ParentId == orderItem.Id))) {
					item.ComboId = orderItem.ComboId.Value;
					item.ComboSourceId = orderItem.ComboSourceId.Value;
					item.ComboGroupId = orderItem.ComboGroupId.Value;
				}
			}
		}

		public static LoyaltyProgramEngine.Context.Order ConvertOrder(PosOrder order) {
			// Must run before the items are converted; otherwise modifiers and dishes would reach
			// the engine without the combo they belong to.
			ConvertComboInformation(order);

			return new LoyaltyProgramEngine.Context.Order(
				order.Id,
				ConvertAuthType(order.AuthType),
				order.AuthCredential,
				order.Items.Select(ConvertOrderItem).ToList(),
				order.OpenTime,
				order.CloseTime,
				order.SumAfterDiscount,
				order.PointOfSaleGroupName);
		}

		private static LoyaltyProgramEngine.Context.OrderItem ConvertOrderItem(Domain.BO.OrderItem orderItem) {
			// Combo information is attached only when all three combo fields are set; a partial
			// set is dropped as null.
			LoyaltyProgramEngine.Context.OrderItem.ComboItemInformation comboInformation =
				orderItem.ComboId.HasValue && orderItem.ComboSourceId.HasValue && orderItem.ComboGroupId.HasValue ?
				new LoyaltyProgramEngine.Context.OrderItem.ComboItemInformation(orderItem.ComboId.Value, orderItem.ComboSourceId.Value, orderItem.ComboGroupId.Value)
				: null;

			LoyaltyProgramEngine.Context.OrderItem.OrderItemType itemType = ConvertItemType(orderItem.ItemType);

			return new LoyaltyProgramEngine.Context.OrderItem(itemType, orderItem.Id, orderItem.ParentId,
			                                                  comboInformation, orderItem.ProductCode, orderItem.ProductName,
			                                                  orderItem.ProductCategory, orderItem.Size, orderItem.Amount,
			                                                  orderItem.SumAfterDiscount, orderItem.Comment, orderItem.PrintTime,
			                                                  orderItem.SumAfterAllDiscounts, orderItem.SumPaidByBonuses);
		}

		private static LoyaltyProgramEngine.Context.OrderItem.OrderItemType ConvertItemType(Domain.BO.OrderItem.OrderItemType source) {
			switch (source) {
				case Domain.BO.OrderItem.OrderItemType.Product:
					return LoyaltyProgramEngine.Context.OrderItem.OrderItemType.Product;
				case Domain.BO.OrderItem.OrderItemType.Compound:
					return LoyaltyProgramEngine.Context.OrderItem.OrderItemType.Compound;
				case Domain.BO.OrderItem.OrderItemType.Dish:
					return LoyaltyProgramEngine.Context.OrderItem.OrderItemType.Dish;
				case Domain.BO.OrderItem.OrderItemType.Modifier:
					return LoyaltyProgramEngine.Context.OrderItem.OrderItemType.Modifier;
				default:
					throw new NotSupportedException($"Unknown OrderItemType '{source}'");
			}
		}

		#endregion

		#region Bindings

		/// <summary>
		/// Returns one list per Section enum value. Each list holds the bindings of campaigns
		/// active on loyaltyCalculationDate, in ascending Priority within each campaign, with
		/// campaigns in repository order.
		/// </summary>
		public static System.Collections.Generic.Dictionary<Domain.BO.Section, System.Collections.Generic.List<ActionConditionsBinding>> GetBindings(ISession session, DateTime loyaltyCalculationDate) {
			var campaigns = Domain.Repositories.MarketingCampaign.GetAll(session).ToList();
			// Programs referenced by campaigns are converted once and keyed by id, so campaigns
			// sharing a program share one ProgramInfo.
			var allPrograms = campaigns.Where(mc => mc.Program != null).Select(mc => mc.Program).Distinct().ToDictionary(p => p.Id, ToProgramInfo);
			// Keyed by program id, so two wallets for one program make ToDictionary throw. The
			// value is widened to Guid? so that GetOrDefault yields null for a program without a
			// wallet.
			var allWallets = Domain.Repositories.Wallet.GetAll(session).ToDictionary(w => w.Program.Id, w => (Guid?)w.Id);

			// Every section is seeded with an empty list up front. The indexer below therefore
			// never misses, and callers get an entry even for sections without bindings.
			var actionConditionsBindings = Enum.GetValues(typeof(Domain.BO.Section)).Cast<Domain.BO.Section>().ToDictionary(s => s, _ => new System.Collections.Generic.List<ActionConditionsBinding>());

			foreach (var campaign in campaigns) {
				var program = campaign.Program == null ? null : allPrograms[campaign.Program.Id];
				// The wallet stays null when the campaign has no program or its program has no
				// wallet.
				Guid? walletId = (program == null ? default(Guid?) : allWallets.GetOrDefault(campaign.Program.Id));

				var campaignInfo = new MarketingCampaignInfo(campaign.Id, campaign.IsActive, campaign.Name, campaign.NameForUser, campaign.PeriodFrom, campaign.PeriodTo,
				                                                program, walletId);

				// A campaign that is inactive for the date contributes no bindings at all,
				// whatever its priorities.
				if (!campaignInfo.IsActiveForDate(loyaltyCalculationDate)) {
					continue;
				}

				foreach (var binding in campaign.Bindings.OrderBy(b => b.Priority)) {
					// ActionConditionFactory builds each engine binding from the domain binding
					// and the shared campaign info.
					actionConditionsBindings[binding.Section].Add(ActionConditionFactory.GetBinding(binding, campaignInfo));
				}
			}

			return actionConditionsBindings;
		}

		#endregion

		/// <summary>
		/// Example: "Gold" with id g gives "Gold (id 'g')", using the Guid's default format.
		/// </summary>
		public static string GetCategoryTransactionDescription(string categoryName, Guid categoryId) {
			return String.Format("{0} (id '{1}')", categoryName, categoryId);
		}

		private static LoyaltyProgramEngine.ProgramInfo ToProgramInfo(Quarimex.Pos.Domain.BO.Program program) {
			return new LoyaltyProgramEngine.ProgramInfo(program.Id, program.Name, program.IsActive,
			                                            program.IsSendSms, program.ServiceFrom, program.ServiceTo);
		}
	}
}
