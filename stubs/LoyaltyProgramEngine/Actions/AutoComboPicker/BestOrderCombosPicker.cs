// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry): picks the combos that save the most
// on the order's items.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LoyaltyProgramEngine.Context;

namespace LoyaltyProgramEngine.Actions.AutoComboPicker
{
	public class AssembledCombo
	{
		public AssembledCombo(Guid actionId, Dictionary<Guid, AssembledComboGroup> groups)
		{
			ActionId = actionId;
			Groups = groups;
		}

		public Guid ActionId { get; }
		public Dictionary<Guid, AssembledComboGroup> Groups { get; }
	}

	public class AssembledComboGroup
	{
		public AssembledComboGroup(OrderItem unit)
		{
			Unit = unit;
		}

		public OrderItem Unit { get; }
	}

	public class BestCombosPickResult
	{
		public BestCombosPickResult(List<AssembledCombo> combosPicked, bool isOptimal)
		{
			CombosPicked = combosPicked;
			IsOptimal = isOptimal;
		}

		public List<AssembledCombo> CombosPicked { get; }
		public bool IsOptimal { get; }
	}

	public static class BestOrderCombosPicker
	{
		private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

		// Полный перебор сборок; если время вышло, возвращается лучшая найденная с IsOptimal = false.
		public static BestCombosPickResult PickBestCombos(IList<ComboAction> combos, IList<OrderItem> items, decimal minimumDenomination, TimeSpan? timeout)
		{
			var search = new Search(combos, items, minimumDenomination, timeout ?? DefaultTimeout);
			search.Run(0, 0);
			return new BestCombosPickResult(search.Best, !search.TimedOut);
		}

		private sealed class Unit
		{
			public OrderItem Item;
			public decimal Price;
			public int Left;
		}

		private sealed class Search
		{
			private readonly IList<ComboAction> combos;
			private readonly decimal minimumDenomination;
			private readonly TimeSpan timeout;
			private readonly Stopwatch stopwatch = Stopwatch.StartNew();
			private readonly List<List<(Unit Unit, ComboProduct Product)>>[] candidates;
			private readonly List<AssembledCombo> current = new List<AssembledCombo>();
			private decimal bestSaving;

			public Search(IList<ComboAction> combos, IList<OrderItem> items, decimal minimumDenomination, TimeSpan timeout)
			{
				this.combos = combos;
				this.minimumDenomination = minimumDenomination;
				this.timeout = timeout;
				var ids = new HashSet<Guid>(items.Select(i => i.Id));
				var units = items
					.Where(i => i.ItemType != OrderItem.OrderItemType.Modifier && i.Amount >= 1 && (i.ParentId == null || !ids.Contains(i.ParentId.Value)))
					.Select(i => new Unit
					{
						Item = i,
						Price = (i.Sum + items.Where(c => c.ParentId == i.Id).Sum(c => c.Sum)) / i.Amount,
						Left = (int)decimal.Floor(i.Amount)
					})
					.ToList();
				candidates = combos
					.Select(c => c.ComboSettings.Groups
						.Select(g => units
							.Select(u => (Unit: u, Product: ComboAction.GetMostProfitableProductCandidate(g, new[] { u.Item })))
							.Where(x => x.Product != null)
							.ToList())
						.ToList())
					.ToArray();
			}

			public List<AssembledCombo> Best { get; private set; } = new List<AssembledCombo>();
			public bool TimedOut { get; private set; }

			public void Run(int fromCombo, decimal saving)
			{
				if (saving > bestSaving)
				{
					bestSaving = saving;
					Best = current.ToList();
				}
				for (var c = fromCombo; c < combos.Count; c++)
					Assign(c, 0, new (Unit, ComboProduct)[candidates[c].Count], saving);
			}

			private void Assign(int c, int group, (Unit Unit, ComboProduct Product)[] picks, decimal saving)
			{
				if (TimedOut || (TimedOut = stopwatch.Elapsed > timeout))
					return;

				var combo = combos[c];
				if (group == picks.Length)
				{
					var price = combo.GetPrice(picks.Select(p => (p.Unit.Price, p.Product)).ToList(), minimumDenomination);
					var comboSaving = picks.Sum(p => p.Unit.Price) - price;
					if (comboSaving <= 0)
						return;

					var groups = combo.ComboSettings.Groups;
					current.Add(new AssembledCombo(combo.Id,
						Enumerable.Range(0, picks.Length).ToDictionary(i => groups[i].Id, i => new AssembledComboGroup(picks[i].Unit.Item))));
					Run(c, saving + comboSaving);
					current.RemoveAt(current.Count - 1);
					return;
				}

				foreach (var candidate in candidates[c][group].Where(x => x.Unit.Left > 0))
				{
					candidate.Unit.Left--;
					picks[group] = candidate;
					Assign(c, group + 1, picks, saving);
					candidate.Unit.Left++;
				}
			}
		}
	}
}
