/*
 * Exercises the running program through its HTTP API by way of the shared ProgramFixture, so the
 * tests check only the JSON that the endpoints send back. Each test first calls Save, which stores
 * the same external Combined program (fixed program, campaign and combo ids) under its own
 * revision, and then queries or prices that program's combo. The constructor edits the main
 * server's data file and forces one synchronization, so the combo category exists before any combo
 * is read. The cleanup test runs CleanupOldExternalProgramsJob in-process over the program's own
 * SQLite file, with SystemTime.Offset moving the job's clock forward.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using iikoBiz.SQLite;
using jalneLio.Common;
using jalneLio.Common.Hibernate.DAL;
using jalneLio.Common.Hibernate.PeriodicalTasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.Cfg;
using Quarimex.Pos.Dal.Hibernate.Mappings.Sqlite;
using Quarimex.Pos.Host.Jobs;
using Xunit;

namespace Quarimex.Pos.Tests
{
	// External programs saved through the API, and the combos of such a program (FixedPrice 300: a Main and a Drink group;
	// CMB-BIG costs 50 more in the combo, CMB-JUICE 20 more).
	[Collection("program")]
	public class CombosAndProgramsTests
	{
		private static readonly Guid ProgramId = new Guid("c1000000-0000-0000-0000-0000000000aa");
		private static readonly Guid CampaignId = new Guid("c3000000-0000-0000-0000-0000000000aa");
		private static readonly Guid ComboId = new Guid("c6000000-0000-0000-0000-0000000000aa");
		private static readonly Guid Main = new Guid("c7000000-0000-0000-0000-0000000000a1");
		private static readonly Guid Drink = new Guid("c7000000-0000-0000-0000-0000000000a2");
		private static readonly Guid Category = new Guid("cc000000-0000-0000-0000-0000000000aa");
		/// <summary>
		/// Static because xUnit builds a new instance for every test. It becomes true only when
		/// forceSynchronize answers OK, so after a failed synchronization the next test's
		/// constructor edits the file and tries again.
		/// </summary>
		private static bool synchronized;
		private readonly ProgramFixture program;

		// the main server's data, with a combo category, is pulled before the first test
		public CombosAndProgramsTests(ProgramFixture program)
		{
			this.program = program;
			if (synchronized)
				return;
			var data = JObject.Parse(File.ReadAllText(program.MainServerData));
			// Replaces any comboCategories list in the file with the single "Lunch" category,
			// whose id the combo settings in Save point to.
			data["comboCategories"] = new JArray(new JObject { ["id"] = Category, ["name"] = "Lunch" });
			File.WriteAllText(program.MainServerData, data.ToString());
			synchronized = program.Post("api/v1/posConfiguration/forceSynchronize", new { }).Status == HttpStatusCode.OK;
		}

		[Fact]
		public void SavedProgramsAreUsedAtOnceAndDeleted()
		{
			// Each call opens a new order with a burger (250) and a cola (150). The burger meets
			// the binding's OrderContainsProduct condition, and the function returns the discount
			// on CMB-COLA that this campaign gives.
			decimal Cola() => ColaDiscount(Update(Item(Guid.NewGuid(), "CMB-BURGER", 250), Item(Guid.NewGuid(), "CMB-COLA", 150)).Result);
			Assert.Equal(5, Save(5).Json.Value<long>("revision"));
			Assert.Equal(5, MaxRevision());
			Assert.Equal(30, Cola());

			// Saving again under revision 6 with a cola discount of 12 must change the very next
			// order's discount, with no restart in between.
			Save(6, 12);
			Assert.Equal(6, MaxRevision());
			Assert.Equal(12, Cola());

			// The program is counted once although it was saved twice, because both saves use the
			// same ProgramId.
			Assert.Equal(1, program.Post("api/v1/deleteAllExternalPrograms", new { }).Json.Value<int>("deletedCount"));
			Assert.Null(MaxRevision());
			Assert.DoesNotContain(program.Post("api/v1/combosInfo", new { }).Json["comboSpecifications"], c => (Guid)c["sourceActionId"] == ComboId);
			// Once the program is gone, ColaDiscount finds no results for the campaign and sums an
			// empty sequence, which gives 0.
			Assert.Equal(0, Cola());
		}

		[Fact]
		public void CombosAreDescribedWithGroupsProductsPriceAndCategory()
		{
			Save(7);

			var info = program.Post("api/v1/combosInfo", new { }).Json;
			var spec = program.Post("api/v1/getComboSpecification", new { ComboSourceActionId = ComboId }).Json;

			Assert.Contains(info["comboCategories"], c => (Guid)c["id"] == Category && (string)c["name"] == "Lunch");
			// The single specification from getComboSpecification must be identical, field by
			// field, to this combo's entry in combosInfo.
			Assert.True(JToken.DeepEquals(spec, info["comboSpecifications"].Single(c => (Guid)c["sourceActionId"] == ComboId)));
			Assert.Equal(Category, (Guid)spec["categoryId"]);
			Assert.Equal(300, spec.Value<decimal>("priceModification"));
			// FixedPrice arrives as the enum value 0, and the 300 from PriceModificationQuantity
			// comes back as priceModification.
			Assert.Equal(0, spec.Value<int>("priceModificationType"));
			Assert.Equal(new[] { "CMB-BURGER", "CMB-BIG" }, spec["groups"].Single(g => (Guid)g["id"] == Main)["products"].ToObject<string[]>());
		}

		[Fact]
		public void OptimalCombosPickTheAssemblyThatSavesMostWithinTheTimeout()
		{
			Save(8);
			Guid big = Guid.NewGuid(), cola = Guid.NewGuid();
			// With a fixed price of 300, BIG and cola cost 350 in the combo instead of 650, a
			// saving of 300. Burger and cola cost 300 instead of 400, a saving of only 100. The
			// optimal answer must therefore take BIG for Main.
			var order = Update(Item(Guid.NewGuid(), "CMB-BURGER", 250), Item(cola, "CMB-COLA", 150), Item(big, "CMB-BIG", 500)).Id;

			var optimal = OptimalCombos(order, null);
			var mine = optimal["programCombos"].Single(p => p["combos"].Any(c => (Guid)c["sourceActionId"] == ComboId));
			var combo = mine["optimalCombosCombination"].Single();
			// orderItemIds arrives as a list of Key/Value pairs; this turns it into a map from
			// combo group id to order item id.
			var items = combo["orderItemIds"].ToDictionary(p => (Guid)p["Key"], p => (Guid)p["Value"]);

			Assert.True((bool)optimal["isOptimal"]);
			Assert.Equal(ComboId, (Guid)combo["specificationId"]);
			Assert.Equal(big, items[Main]);
			Assert.Equal(cola, items[Drink]);
			// A timeout of one tick is too short for the search, so the reply reports that its
			// answer is not optimal.
			Assert.False((bool)OptimalCombos(order, 1)["isOptimal"]);
		}

		[Fact]
		public void CombosArePricedForAChosenAssembly()
		{
			Save(9);
			var groups = new[] { Group(Main, "CMB-BIG", 500), Group(Drink, "CMB-JUICE", 150) };

			// The price of one group is the product's own PriceModificationAmount: BIG adds 50,
			// and the item's sum of 500 plays no part.
			Assert.Equal(50, program.Post("api/v1/comboProductPrice", new { RequestId = Guid.NewGuid(), ComboSourceActionId = ComboId, Group = groups[0] }).Json.Value<decimal>());
			// The assembly is priced as fixed price plus product extras: 300 + 50 (BIG) + 20
			// (JUICE) = 370.
			Assert.Equal(370, program.Post("api/v1/comboPrice", new { RequestId = Guid.NewGuid(), ComboSourceActionId = ComboId, Groups = groups }).Json.Value<decimal>());
			var check = ComboCheck(groups);
			Assert.True((bool)check["isValid"]);
			Assert.Equal(370, (decimal)check["price"]);
		}

		[Theory]
		[InlineData("CMB-CAKE", "CMB-JUICE", false, "Group 'Main'")]
		[InlineData("CMB-BIG", "CMB-JUICE", true, "has no group")]
		public void ComboCheckSaysWhatIsWrong(string main, string drink, bool unknownGroup, string error)
		{
			// The first case puts a product that is not in Main into Main. The second case is a
			// valid assembly plus a third group with a new id that the combo does not have.
			Save(10);
			var groups = new[] { Group(Main, main, 500) }
				.Concat(drink == null ? new object[0] : new[] { Group(Drink, drink, 150) })
				.Concat(unknownGroup ? new[] { Group(Guid.NewGuid(), "CMB-COLA", 100) } : new object[0]);

			var check = ComboCheck(groups.ToArray());

			Assert.False((bool)check["isValid"]);
			Assert.Contains(error, (string)check["error"]);
		}

		[Fact]
		public void CleanupJobRemovesProgramsSavedBeforeItsDate()
		{
			Save(11);
			// Opens the program's own database file directly, with the same SQLite specifics and
			// mappings as the program, so the job can run in this process against the data that
			// the API wrote.
			var factory = new SqliteSpecificFactory("Data Source=" + Path.Combine(program.DataFolder, "iikoCard5POS.db"), false);
			var connection = factory.GetConnectionStringHelper().GetConnectionString();
			var configuration = new Configuration().DataBaseIntegration(db => factory.ApplySpecifics(db));
			configuration.AddAssembly(typeof(PosMappingsSqlite).Assembly);
			var sessions = new HibernateSessionManager(configuration, connection, 0, 0);

			// The program saved just now is 13 days old on the shifted clock and is kept. At 15
			// days it is deleted, so the job's age limit lies between the two.
			RunCleanupJob(sessions, TimeSpan.FromDays(13));
			Assert.Equal(11, MaxRevision());
			RunCleanupJob(sessions, TimeSpan.FromDays(15));
			Assert.Null(MaxRevision());
		}

		// the job as its factory makes it, 'offset' after now
		private static void RunCleanupJob(HibernateSessionManager sessions, TimeSpan offset)
		{
			// SystemTime.Offset is process-wide state. The finally block puts it back even when
			// the job throws, so nothing later in this process sees the shifted clock.
			SystemTime.Offset = offset;
			try
			{
				var job = new CleanupOldExternalProgramsJob();
				// Init is internal and is normally called by the job factory's NewJob. This call
				// does the same through reflection, with fresh statistics and the sessions over
				// the program's file.
				typeof(BaseJob).GetMethod("Init", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(job, new object[] { new SuccessStatistics(), sessions });
				// Calling the protected ExecuteInternal directly skips BaseJob.Execute's catch, so
				// an exception from the job fails the test instead of only being logged. Null is
				// passed for both context and handler.
				typeof(CleanupOldExternalProgramsJob).GetMethod("ExecuteInternal", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(job, new object[] { null, null });
			}
			finally
			{
				SystemTime.Offset = TimeSpan.Zero;
			}
		}

		/// <summary>
		/// Every save carries the same program, campaign and combo ids, so it replaces the stored
		/// program. The wallet, binding, condition and discount ids are new each time. The combo
		/// and discount settings travel as JSON strings inside the actions.
		/// </summary>
		private Reply Save(long revision, int colaDiscount = 30)
		{
			var comboSettings = JsonConvert.SerializeObject(new
			{
				CategoryId = Category,
				PriceModificationType = "FixedPrice",
				PriceModificationQuantity = 300,
				Groups = new[]
				{
					new { Id = Main, Name = "Main", Products = new object[] { new { ProductCode = "CMB-BURGER" }, new { ProductCode = "CMB-BIG", PriceModificationAmount = 50 } } },
					new { Id = Drink, Name = "Drink", Products = new object[] { new { ProductCode = "CMB-COLA" }, new { ProductCode = "CMB-JUICE", PriceModificationAmount = 20 } } }
				}
			});
			var reply = program.Post("api/v1/saveExternalPrograms", new
			{
				Revision = revision,
				Programs = new[]
				{
					new
					{
						Id = ProgramId, Name = "Combo program", ProgramType = "Combined", IsActive = true,
						Wallets = new[] { new { Id = Guid.NewGuid(), Name = "Combo wallet" } },
						Campaigns = new[]
						{
							new
							{
								Id = CampaignId, Name = "Lunch", NameForUser = "Lunch", IsActive = true,
								Bindings = new[]
								{
									new
									{
										Id = Guid.NewGuid(), Section = "OnCloseCheck", Priority = 0,
										Conditions = new[] { new { Id = Guid.NewGuid(), Kind = "OrderContainsProduct", Settings = "{\"productCodes\":[\"CMB-BURGER\",\"CMB-BIG\"]}" } },
										Actions = new[]
										{
											new { Id = ComboId, Name = "Lunch combo", Kind = "Combo", Settings = comboSettings },
											new { Id = Guid.NewGuid(), Name = "Cola", Kind = "Discount", Settings = "{\"sum\":" + colaDiscount + ",\"productCodes\":[\"CMB-COLA\"]}" }
										}
									}
								}
							}
						}
					}
				}
			});
			Assert.Equal(HttpStatusCode.OK, reply.Status);
			return reply;
		}

		/// <summary>
		/// Gives null when no external program is stored, as the deletion tests expect.
		/// </summary>
		private long? MaxRevision() => program.Post("api/v1/getExternalProgramsMaxRevision", new { }).Json.Value<long?>("revision");

		/// <summary>
		/// SumAfterDiscount equals Sum, so the item arrives with no discount already applied.
		/// </summary>
		private static object Item(Guid id, string code, decimal sum) => new { Id = id, ProductCode = code, Amount = 1, Sum = sum, SumAfterDiscount = sum };

		/// <summary>
		/// Each combo group gets exactly one order item, which has a new id.
		/// </summary>
		private static object Group(Guid id, string code, decimal sum) => new { ComboGroupId = id, OrderItemWithModifiers = new[] { Item(Guid.NewGuid(), code, sum) } };

		private (Guid Id, JToken Result) Update(params object[] items)
		{
			var id = Guid.NewGuid();
			// The order has a new id and a number built from the first six hex digits of that id.
			// No payment campaigns, coupons or manual conditions are sent, so only the saved
			// program's automatic binding can apply.
			var reply = program.Post("api/v1/update", new
			{
				RequestId = Guid.NewGuid(),
				Order = new { Id = id, Number = "C-" + id.ToString("N").Substring(0, 6), OpenTime = DateTime.Now, Items = items },
				PaymentMarketingCampaigns = new Guid[0], Coupons = new string[0], ActivatedManualConditions = new Guid[0]
			});
			// On failure, the reply body is shown as the assertion message.
			Assert.True(reply.Status == HttpStatusCode.OK, reply.Text);
			return (id, reply.Json);
		}

		/// <summary>
		/// Only this test's campaign is counted, so results from other programs on the server do
		/// not change the sum.
		/// </summary>
		private static decimal ColaDiscount(JToken result) => result["loyaltyResult"]["programResults"]
			.Where(r => (Guid)r["marketingCampaignId"] == CampaignId)
			.SelectMany(r => r["discounts"]).Where(d => (string)d["code"] == "CMB-COLA").Sum(d => (decimal)d["discountSum"]);

		/// <summary>
		/// A null TimeoutTicks leaves the time limit of the search to the program.
		/// </summary>
		private JToken OptimalCombos(Guid order, long? timeoutTicks) => program.Post("api/v1/optimalCombos", new
		{
			OrderId = order, RequestId = Guid.NewGuid(), PaymentMarketingCampaigns = new Guid[0], ActivatedManualConditions = new Guid[0], TimeoutTicks = timeoutTicks
		}).Json;

		private JToken ComboCheck(object[] groups) =>
			program.Post("api/v1/comboCheckAndPrice", new { RequestId = Guid.NewGuid(), ComboSourceActionId = ComboId, Groups = groups }).Json;
	}
}
