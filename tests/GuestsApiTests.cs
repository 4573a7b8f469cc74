/*
 * Checks the guest and certificate endpoints of the running program against guests and
 * certificates that the tests write into the main-server data file. The first test instance
 * appends three guests, one of them marked deleted, and two certificates, then forces a
 * synchronization; later instances skip that step. Tests call the endpoints through Guests, which
 * picks the v1 path without a token and the v2 path with one. Orders are built with Order and
 * registered with Update before any call names their id.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quarimex.Pos.Tests
{
	// Jobs 16-18: api/v1/guests/... and api/v2/guests/... on guests and certificates of the main server's stand-in.
	[Collection("program")]
	public class GuestsApiTests
	{
		/// <summary>
		/// The first guest has track GT-1, number GN-1 and a wallet of 70; the second has GT-2,
		/// GN-2 and no wallet.
		/// </summary>
		private const string Galina = "f0000000-0000-0000-0000-00000000c001", Gennady = "f0000000-0000-0000-0000-00000000c002";
		/// <summary>
		/// Static, so it outlives the fresh instance xUnit creates for each test, and only the
		/// first constructor call seeds the data.
		/// </summary>
		private static bool synchronized;
		private readonly ProgramFixture program;

		public GuestsApiTests(ProgramFixture program)
		{
			this.program = program;
			if (synchronized)
				return;
			AddToMainServer("guests", Guest(Galina, "Galina", "+79001110001", "GT-1", "GN-1", 70), Guest(Gennady, "Gennady", "+79001110002", "GT-2", "GN-2", 0),
				new JObject { ["id"] = "f0000000-0000-0000-0000-00000000c003", ["name"] = "Deleted", ["phone"] = "+79001110003", ["isDeleted"] = true });
			AddToMainServer("certificates", Certificate(1), Certificate(2));
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/posConfiguration/forceSynchronize", new { }).Status);
			// Set only once the synchronization has answered OK; after a failed attempt, the next
			// test instance tries again and appends the same items a second time.
			synchronized = true;
		}

		[Fact]
		public void RegisterGuestNormalizesThePhoneAndTryFindGuestFindsHim()
		{
			// Next excludes its upper bound, so there are always seven digits; the phone 8 (912)
			// followed by them must come back as +7912 followed by them.
			var digits = new Random().Next(1000000, 9999999);
			Assert.Equal(HttpStatusCode.OK, Guests("registerGuest", new { phone = $"8 (912) {digits}", name = "Rita", cardTrack = $"RT-{digits}" }).Status);

			var byPhone = Guests("tryFindGuest", new { credential = $"+7912{digits}", searchScope = 1 }, program.Token()).Json;
			var byCard = Guests("tryFindGuest", new { credential = $"RT-{digits}", searchScope = 2 }).Json;
			// Scope 3 joins the phone (1) and track (2) scopes; a credential matching neither
			// still answers OK, with a null userData rather than an error status.
			var nobody = Guests("tryFindGuest", new { credential = "nobody-" + digits, searchScope = 3 });

			Assert.Equal($"+7912{digits}", (string)byPhone["userData"]["phone"]);
			Assert.Equal((string)byPhone["userData"]["id"], (string)byCard["userData"]["id"]);
			Assert.Equal($"RT-{digits}", (string)byCard["cardTrack"]);
			Assert.Equal(HttpStatusCode.OK, nobody.Status);
			Assert.Equal(JTokenType.Null, nobody.Json["userData"].Type);
		}

		[Fact]
		public void TryFindGuestAsksTheMainServerForAMissingGuestAsCheckinDoes()
		{
			var id = Guid.NewGuid().ToString();
			// Written after the synchronization, with no new one, so track MAIN-ONLY exists only
			// in the main-server file when tryFindGuest looks for it.
			AddToMainServer("guests", Guest(id, "Olga", "+79002220001", "MAIN-ONLY", null, 0));

			var found = Guests("tryFindGuest", new { credential = "MAIN-ONLY", searchScope = 2 }).Json;

			Assert.Equal(id, (string)found["userData"]["id"]);
		}

		[Fact]
		public void BindCardToPhoneBindsTheCardOnceEvenWhenSentTwice()
		{
			// The phone normalizes to the second guest's +79001110002; sending the body twice
			// makes the second call meet a card that is already bound to him.
			var bind = new { phone = "8 900 111-00-02", cardTrack = "GT-2B", cardNumber = "GN-2B" };
			Assert.Equal(HttpStatusCode.OK, Guests("bindCardToPhone", bind).Status);
			Assert.Equal(HttpStatusCode.OK, Guests("bindCardToPhone", bind).Status);

			var found = Guests("tryFindGuest", new { credential = "GN-2B", searchScope = 8 }).Json;

			Assert.Equal(Gennady, (string)found["userData"]["id"]);
			Assert.Equal("GT-2B", (string)found["cardTrack"]);
		}

		[Fact]
		public void UserWalletsCountsTheTransactionsNotSentYet()
		{
			// The test starts from the seeded 70, so no other test may close an order for this
			// guest first.
			Assert.Equal(70m, GalinaBalance());
			var order = Order("TEA", 200);
			Assert.Equal(HttpStatusCode.OK, Update(order).Status);
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/authorize", new { orderId = order["id"], requestId = Guid.NewGuid(), authData = new { credential = "GT-1", searchScope = 2 } }).Status);
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/close", new { order, requestId = Guid.NewGuid() }).Status);

			Assert.Equal(79m, GalinaBalance()); // 5% of 180 (after the 10% discount) not sent yet
		}

		[Fact]
		public void ActivateCertificateActivatesItByAnOrderWithTheProductOfItsSeries()
		{
			var before = Guests("getCertificateInfo", new { certificateNumber = "GCERT-1" }).Json;
			// GIFT-G is the activationProductCode of the certificates' series, which is what lets
			// this order activate GCERT-1; the TEA order in the refusal case does not.
			var order = Order("GIFT-G", 300);
			Assert.Equal(HttpStatusCode.OK, Update(order).Status);

			Assert.Equal(HttpStatusCode.OK, Guests("activateCertificate", new { certificateNumber = "GCERT-1", orderId = order["id"] }).Status);
			var after = Guests("getCertificateInfo", new { certificateNumber = "GCERT-1" }).Json;

			// The values are cast to the seeded types, such as decimal for 300m, because boxed
			// elements of another type would not compare equal.
			Assert.Equal(new object[] { "GCERT-1", 300m, false, false, Galina }, new object[] { (string)before["number"], (decimal)before["balance"], (bool)before["isActivated"], (bool)before["canBeUsed"], (string)before["guestId"] });
			Assert.True((bool)after["isActivated"] && (bool)after["canBeUsed"]);
		}

		[Fact]
		public void SetReferrerBindsTheReferrerThatGetReferrerInfoReturns()
		{
			var digits = new Random().Next(1000000, 9999999);
			Guests("registerGuest", new { phone = $"+7913{digits}", name = "Referred" });
			var guest = new { credential = $"+7913{digits}", searchScope = 1 };

			var set = Guests("setReferrer", new { guestAuthData = guest, referrerAuthData = new { credential = "GN-1", searchScope = 8 } }).Json;
			var info = Guests("getReferrerInfo", guest).Json;
			var found = Guests("tryFindGuest", guest).Json;

			Assert.Equal(Galina, (string)set["id"]);
			Assert.Equal("Galina", (string)info["name"]);
			Assert.Equal(Galina, (string)found["userData"]["referrer"]["id"]);
		}

		[Theory]
		[InlineData("bindCardToPhone", "{phone:'+79001110002',cardTrack:'GT-new',cardNumber:'GN-1'}", "The card number belongs to another guest.")]
		[InlineData("bindCardToPhone", "{phone:'+79001110002',cardTrack:'GT-1'}", "The card track belongs to another guest.")]
		[InlineData("bindCardToPhone", "{phone:'+79001119999',cardTrack:'GT-x'}", "The guest is not found.")]
		[InlineData("bindCardToPhone", "{phone:'+79001110003',cardTrack:'GT-y'}", "The guest is deleted.")]
		[InlineData("setReferrer", "{guestAuthData:{credential:'GT-1',searchScope:2},referrerAuthData:{credential:'+79001110001',searchScope:1}}", "A guest cannot be his own referrer.")]
		[InlineData("activateCertificate", "{certificateNumber:'CERT-0001'}", "The certificate is already activated.")]
		[InlineData("activateCertificate", "{certificateNumber:'GCERT-2',orderId:'{order}'}", "The order does not contain the products required to activate the certificate.")]
		[InlineData("getCertificateInfo", "{certificateNumber:'NO-SUCH'}", "Certificate with number NO-SUCH is not found.")]
		public void RefusesWithItsMessage(string action, string body, string message)
		{
			// A body containing {order} gets, in its place, the id of a freshly registered TEA
			// order, so the refusal is about the products rather than about an unknown order.
			if (body.Contains("{order}"))
			{
				var order = Order("TEA", 100);
				Assert.Equal(HttpStatusCode.OK, Update(order).Status);
				body = body.Replace("{order}", (string)order["id"]);
			}

			// Parsing and then printing turns the cases' single-quoted notation into standard JSON
			// text.
			var reply = Guests(action, JObject.Parse(body).ToString());

			Assert.Equal(HttpStatusCode.BadRequest, reply.Status);
			// Only the last line of frontMessage is checked; whatever comes before the final
			// newline may vary.
			Assert.EndsWith("\n" + message, (string)reply.Json["frontMessage"]);
		}

		/// <summary>
		/// A token moves the call from api/v1/guests to api/v2/guests and is passed along with the
		/// call.
		/// </summary>
		private Reply Guests(string action, object body, string token = null) =>
			program.Post((token == null ? "api/v1/guests/" : "api/v2/guests/") + action, body, token);

		/// <summary>
		/// Single throws unless the guest has exactly one wallet.
		/// </summary>
		private decimal GalinaBalance() =>
			(decimal)Guests("userWallets", new { authData = new { credential = "GT-1", searchScope = 2 } }).Json["wallets"].Single()["balance"];

		private Reply Update(JObject order) =>
			program.Post("api/v1/update", new { order, activatedManualConditions = new object[0], paymentMarketingCampaigns = new object[0], coupons = new object[0] });

		private static JObject Order(string product, decimal sum) => JObject.FromObject(new
		{
			id = Guid.NewGuid(), number = "G1", openTime = DateTime.Now, sum, sumAfterDiscount = sum,
			items = new[] { new { id = Guid.NewGuid(), productCode = product, productName = product, amount = 1, sum, sumAfterDiscount = sum } }
		});

		/// <summary>
		/// A zero balance gives an empty wallets array; the card number may be null, as it is for
		/// the guest that exists only on the main server.
		/// </summary>
		private static JObject Guest(string id, string name, string phone, string track, string number, decimal balance) => new JObject
		{
			["id"] = id, ["name"] = name, ["phone"] = phone,
			["cards"] = new JArray(new JObject { ["id"] = Guid.NewGuid(), ["track"] = track, ["number"] = number }),
			["wallets"] = balance == 0 ? new JArray() : new JArray(new JObject { ["id"] = Guid.NewGuid(), ["walletId"] = "d0000000-0000-0000-0000-000000000001", ["balance"] = balance })
		};

		/// <summary>
		/// n is appended to both the id and the number, so 2 gives GCERT-2 with an id ending in
		/// c002, and n must be a single digit; both certificates share one series and start at 300.
		/// </summary>
		private static JObject Certificate(int n) => new JObject
		{
			["id"] = "91000000-0000-0000-0000-00000000c00" + n, ["number"] = "GCERT-" + n, ["certificateType"] = "Series", ["balance"] = 300,
			["series"] = new JObject { ["id"] = "90000000-0000-0000-0000-00000000c001", ["activationProductCode"] = "GIFT-G" }, ["mainServerGuestId"] = Galina
		};

		/// <summary>
		/// Appends to an array section that must already exist in the file, then writes the whole
		/// file back.
		/// </summary>
		private void AddToMainServer(string section, params JObject[] items)
		{
			var data = JObject.Parse(File.ReadAllText(program.MainServerData));
			foreach (var item in items)
				((JArray)data[section]).Add(item);
			File.WriteAllText(program.MainServerData, data.ToString());
		}
	}
}
