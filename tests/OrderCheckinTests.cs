/*
 * Tests access tokens, checkin, authorize, update and coupon handling on orders of two items: O1-P
 * at 33.33 and O1-Q at a chosen sum, 66.67 by default, so the order totals 100. The first test
 * instance turns each #n of the Data template into a GUID through G, appends its sections to the
 * main-server data file and forces one synchronization, guarded by a static flag. Send posts to
 * api/v1; Checkin, Update and Authorize wrap it with a new requestId on every call, and Discounts
 * extracts one campaign's per-item discounts for comparison.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quarimex.Pos.Tests
{
	// Jobs 3-7: access token, checkin, authorize, update with coupons and manual conditions, coupons.
	[Collection("program")]
	public class OrderCheckinTests
	{
		private static bool dataSynchronized;
		private readonly ProgramFixture program;

		// Guest #1 (wallet of 40 in program #15, certificate, card behind mask #14), two guests with one card number,
		// coupons #10-#13 of series #9; campaigns on products O1-P/O1-Q: #21 payment (50%), #22 coupon series -> 10 off,
		// #23 manual condition #33 -> 7% off, #24 manual condition #34 and order sum >= 100000 -> 50% off.
		private const string Data = @"{guests:[{id:'#1',name:'Olga',phone:'+79005550101',email:'olga@o1.test',
cards:[{id:'#4',track:'5550001234',number:'O1-500'}],wallets:[{id:'#7',walletId:'#16',balance:40}]},
{id:'#2',cards:[{id:'#5',track:'O1-T2',number:'O1-777'}]},{id:'#3',cards:[{id:'#6',track:'O1-T3',number:'O1-777'}]}],
certificates:[{id:'#8',number:'O1-CERT',certificateType:'Series',balance:50,activationDate:'2024-02-01',mainServerGuestId:'#1'}],
coupons:[{id:'#10',number:'O1-CPN-1',series:{id:'#9'}},{id:'#11',number:'O1-CPN-2',series:{id:'#9'}},
{id:'#12',number:'O1-CPN-DEL',series:{id:'#9'},isDeleted:true},{id:'#13',number:'O1-CPN-ACT',series:{id:'#9'},whenActivated:'2025-01-01'}],
cardMasks:[{id:'#14',mask:';NNNNNNNNNN=****'}],
programs:[{id:'#15',name:'O1',programType:'Combined',isActive:true,wallets:[{id:'#16',name:'O1',isActive:true}],campaigns:[
{id:'#21',isActive:true,bindings:[{id:'#51',section:'OnCloseCheck',conditions:[{id:'#31',kind:'OrderContainsProduct',settings:{productCodes:['O1-P']}}],
 actions:[{id:'#41',kind:'PaymentFromBalance',settings:{maxPercent:50}}]}]},
{id:'#22',isActive:true,bindings:[{id:'#52',section:'OnCloseCheck',conditions:[{id:'#32',kind:'CouponSeries',settings:{seriesId:'#9'}}],
 actions:[{id:'#42',kind:'Discount',settings:{productCodes:['O1-P','O1-Q'],sum:10}}]}]},
{id:'#23',isActive:true,bindings:[{id:'#53',section:'OnCloseCheck',conditions:[{id:'#33',kind:'ManualCondition'}],
 actions:[{id:'#43',kind:'Discount',settings:{productCodes:['O1-P','O1-Q'],percent:7}}]}]},
{id:'#24',isActive:true,bindings:[{id:'#54',section:'OnCloseCheck',conditions:[{id:'#34',kind:'ManualCondition'},{id:'#35',kind:'OrderSum',settings:{minSum:100000}}],
 actions:[{id:'#44',kind:'Discount',settings:{productCodes:['O1-P','O1-Q'],percent:50}}]}]}]}]}";

		public OrderCheckinTests(ProgramFixture program)
		{
			this.program = program;
			if (dataSynchronized)
				return;
			var data = JObject.Parse(File.ReadAllText(program.MainServerData));
			// The regex replaces each #n with G(n), so #21 becomes
			// 0a100021-0000-0000-0000-000000000000; each section is then concatenated onto the
			// file's array of the same name, or onto an empty array when the file has none.
			foreach (var section in JObject.Parse(Regex.Replace(Data, "#(\\d+)", m => G(int.Parse(m.Groups[1].Value)))).Properties())
				data[section.Name] = new JArray(((JArray)data[section.Name] ?? new JArray()).Concat(section.Value));
			File.WriteAllText(program.MainServerData, data.ToString());
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/posConfiguration/forceSynchronize", new { }).Status);
			// Set only after a successful synchronization, so that just one instance seeds the
			// data.
			dataSynchronized = true;
		}

		/// <summary>
		/// D5 pads n to five digits after 0a1, filling the eight-character first group; an n above
		/// 99999 would overflow that group.
		/// </summary>
		private static string G(int n) => $"0a1{n:D5}-0000-0000-0000-000000000000";

		/// <summary>
		/// Replaces the last hex digit of the order's GUID with n, so item ids differ from order to
		/// order; n must be a single digit, because two digits would make the string too long to
		/// parse as a Guid.
		/// </summary>
		private static Guid Item(Guid order, int n) => new Guid(order.ToString().Substring(0, 35) + n);

		/// <summary>
		/// sum and sumAfterDiscount are 33.33 + q, so a q of 100 gives 133.33.
		/// </summary>
		private static JObject Order(Guid id, decimal q = 66.67m) => JObject.FromObject(new
		{
			id, number = "O1", openTime = DateTime.Today, sum = 33.33m + q, sumAfterDiscount = 33.33m + q, items = new[]
			{
				new { id = Item(id, 1), productCode = "O1-P", amount = 1, sum = 33.33m, sumAfterDiscount = 33.33m },
				new { id = Item(id, 2), productCode = "O1-Q", amount = 2, sum = q, sumAfterDiscount = q }
			}
		});

		private Reply Send(string action, object body) => program.Post("api/v1/" + action, body);

		private Reply Checkin(Guid order, string credential, int scope, params string[] campaigns) => Send("checkin", new
		{
			requestId = Guid.NewGuid(), order = Order(order), applicableMarketingCampaignIds = campaigns, authData = new { credential, searchScope = scope }
		});

		private Reply Update(Guid order, object extra = null, decimal q = 66.67m)
		{
			// requestId and order are set after extra is copied, so they replace any properties of
			// the same names in it.
			var body = JObject.FromObject(extra ?? new { });
			body["requestId"] = Guid.NewGuid();
			body["order"] = Order(order, q);
			return Send("update", body);
		}

		private Reply Authorize(Guid order, string credential, int scope) =>
			Send("authorize", new { requestId = Guid.NewGuid(), orderId = order, authData = new { credential, searchScope = scope } });

		// the discounts of a campaign (by its number in Data), O1-P's then O1-Q's; null when it gave none
		private static decimal[] Discounts(Reply reply, string campaign)
		{
			Assert.Equal(HttpStatusCode.OK, reply.Status);
			// The ?. ends the whole chain, so a campaign without a result gives null instead of
			// throwing; discounts are sorted by code, so O1-P's comes first.
			return reply.Json["loyaltyResult"]["programResults"].FirstOrDefault(r => (string)r["marketingCampaignId"] == campaign)?["discounts"]
				.OrderBy(d => (string)d["code"]).Select(d => (decimal)d["discountSum"]).ToArray();
		}

		[Fact]
		public void AccessTokensOpenV2Calls()
		{
			// The reply body is a bare JSON string, which is the token itself.
			var apiToken = program.Post("api/v1/accessToken", new { userName = "api", password = "api-password" }).Json.Value<string>();
			var body = new { orderId = Guid.NewGuid(), coupons = new[] { "O1-CPN-1" } };

			Assert.Equal(HttpStatusCode.OK, program.Post("api/v2/validateCoupons", body, program.Token()).Status);
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v2/validateCoupons", body, apiToken).Status);
			Assert.Equal(HttpStatusCode.Unauthorized, program.Post("api/v2/validateCoupons", body).Status);
			// Dropping the first character of a valid token is enough to be refused.
			Assert.Equal(HttpStatusCode.Unauthorized, program.Post("api/v2/validateCoupons", body, apiToken.Substring(1)).Status);
		}

		[Theory]
		[InlineData("", null, HttpStatusCode.BadRequest, "Both should not be empty")]
		[InlineData("bad", null, HttpStatusCode.BadRequest, "Wrong user name [pos] or password [******].")]
		[InlineData(ProgramFixture.Password, "4", HttpStatusCode.ExpectationFailed, "Wrong client protocol version [4]. Highest supported version is [3].")]
		public void AccessTokenRefusals(string password, string clientProtocol, HttpStatusCode status, string message)
		{
			// clientProtocol is sent as null in the first two cases; version 4 is above the
			// highest supported version, 3, and gets 417 instead of 400.
			var reply = program.Post("api/v1/accessToken", new { userName = ProgramFixture.Login, password, clientProtocol });

			Assert.Equal(status, reply.Status);
			Assert.Contains(message, reply.Text);
		}

		[Fact]
		public void ClientInfoChangesAreLogged()
		{
			// Two token requests come from one terminal with different machine names; the second
			// must log the change from m1 to m2.
			foreach (var machine in new[] { "m1", "m2" })
				Assert.Equal(HttpStatusCode.OK, program.Call(HttpMethod.Get,
					$"api/v1/getAccessToken?userName=pos&password={ProgramFixture.Password}&terminalId=o1-term&machineName={machine}").Status);

			Assert.Matches("POS client info changed for terminalId o1-term:\\s+Machine name changed from m1 to m2", program.LogText());
		}

		[Theory]
		[InlineData("8 (900) 555-01-01", 1)]
		[InlineData("olga@o1.test", 4)]
		[InlineData("5550001234", 2)]
		[InlineData(";5550001234=9999", 2)]
		[InlineData("O1-500", 8)]
		[InlineData("O1-CERT", 32)]
		public void CheckinFindsGuest(string credential, int scope)
		{
			// Each credential is paired with the scope it is searched by: 1 phone, 4 e-mail, 2
			// track, 8 card number, 32 certificate; the string ;5550001234=9999 has the shape of
			// card mask #14 and finds the guest by track 5550001234.
			Assert.Equal(G(1), (string)Checkin(Guid.NewGuid(), credential, scope).Json["userData"]["id"]);
		}

		[Fact]
		public void CheckinGivesDiscountsCampaignsAndGuest()
		{
			// Only campaign #21 is passed as applicable; the other campaign id checked below is
			// not part of Data.
			var reply = Checkin(Guid.NewGuid(), "olga@o1.test", 4, G(21));
			var campaigns = reply.Json["applicableMarketingCampaignInfos"];

			Assert.Equal(new[] { 3.33m, 6.67m }, Discounts(reply, "e0000000-0000-0000-0000-000000000001"));
			Assert.Equal(4.5m, (decimal)campaigns.Single(c => (string)c["marketingCampaignId"] == "e0000000-0000-0000-0000-000000000001")["refill"]["sum"]);
			// The payment limit is 40, the wallet's balance, even though 50 percent of the 100
			// order would allow 50.
			Assert.Equal(40m, (decimal)campaigns.Single(c => (string)c["marketingCampaignId"] == G(21))["paymentLimit"]["maxSum"]);
			Assert.Equal("Olga", (string)reply.Json["userData"]["name"]);
		}

		[Theory]
		[InlineData("O1-777", 8, "Several guests have the card number O1-777.")]
		[InlineData("nobody", 7, "Guest is not found by card track/phone number/e-mail: nobody.")]
		[InlineData("O1-NONE", 32, "Guest is not found by certificate number: O1-NONE.")]
		public void CheckinRefusals(string credential, int scope, string message)
		{
			var reply = Checkin(Guid.NewGuid(), credential, scope);

			Assert.Equal(HttpStatusCode.BadRequest, reply.Status);
			Assert.Equal(message, (string)reply.Json["errorMessage"]);
		}

		[Fact]
		public void UpdateAppliesCouponAndManualConditions()
		{
			var order = Guid.NewGuid();

			// Campaign #22 takes 10 off for the coupon, split over the items in proportion: 10 ×
			// 33.33 / 100 ≈ 3.33 and 10 × 66.67 / 100 ≈ 6.67.
			Assert.Equal(new[] { 3.33m, 6.67m }, Discounts(Update(order, new { coupons = new[] { "O1-CPN-1" } }), G(22)));
			var manual = Update(order, new { activatedManualConditions = new[] { G(33), G(34) } });
			// 1.87 and 3.73 add up to 5.60, which is 7 percent of 80 rather than of the 100 the
			// items are priced at.
			Assert.Equal(new[] { 1.87m, 3.73m }, Discounts(manual, G(23)));
			// #24 also needs an order sum of at least 100000, so activating #34 on a 100 order
			// gives no result.
			Assert.Null(Discounts(manual, G(24)));
			// Passing #33 as false in manualConditionsActivationInfo switches campaign #23 off
			// again.
			Assert.Null(Discounts(Update(order, new { manualConditionsActivationInfo = new JObject { [G(33)] = false } }), G(23)));
			Assert.Equal(HttpStatusCode.OK, Send("unbindCouponFromOrder", new { orderId = order, couponNumber = "O1-CPN-1" }).Status);
			Assert.Null(Discounts(Update(order), G(22)));
		}

		[Fact]
		public void CouponRefusals()
		{
			var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
			// Binds O1-CPN-2 to the first order, so the second order finds it already used by
			// another order.
			Update(first, new { coupons = new[] { "O1-CPN-2" } });
			var numbers = new[] { "NOPE", "O1-CPN-DEL", "O1-CPN-ACT", "O1-CPN-2" };
			var messages = new[] { "The coupon is not found.", "The coupon is deleted.", "The coupon was already activated.", "The coupon is used in another order." };

			// Each number is tried in its own update of the second order, in the same order as the
			// messages.
			var updates = numbers.Select(n => Update(second, new { coupons = new[] { n } })).ToList();
			var validated = Send("validateCoupons", new { orderId = second, coupons = numbers }).Json["coupons"];

			// The reason is the second line of frontMessage.
			Assert.Equal(messages, updates.Select(u => ((string)u.Json["frontMessage"]).Split('\n')[1]));
			Assert.Equal(messages, validated.Select(c => (string)c["errorMessage"]));
			Assert.Equal(HttpStatusCode.OK, Send("unbindAllCouponsFromOrder", new { orderId = first }).Status);
			// Once it is unbound from the first order, O1-CPN-2 validates for the second.
			Assert.True((bool)Send("validateCoupons", new { orderId = second, coupons = new[] { "O1-CPN-2" } }).Json["coupons"][0]["isValid"]);
		}

		[Fact]
		public void FixedBonusCardDiscountsAreKeptUntilOrderChanges()
		{
			var order = Guid.NewGuid();
			var fixedDiscounts = new { hasIikoCardDiscounts = true };

			// With the flag set, repeated updates of an unchanged order give no program results;
			// changing O1-Q's sum to 100 gives results once, and repeating that changed order
			// gives none again.
			Assert.Empty(Update(order, fixedDiscounts).Json["loyaltyResult"]["programResults"]);
			Assert.Empty(Update(order, fixedDiscounts).Json["loyaltyResult"]["programResults"]);
			Assert.NotEmpty(Update(order, fixedDiscounts, 100).Json["loyaltyResult"]["programResults"]);
			Assert.Empty(Update(order, fixedDiscounts, 100).Json["loyaltyResult"]["programResults"]);
		}

		[Fact]
		public void UnbindGuestIsRefusedOnClosedOrder()
		{
			var order = Guid.NewGuid();
			Update(order);
			Assert.Equal(G(1), (string)Authorize(order, "O1-500", 8).Json["userData"]["id"]);

			Assert.Equal(HttpStatusCode.OK, Send("unbindGuestFromOrder", new { orderId = order }).Status);
			Assert.Equal(JTokenType.Null, Update(order).Json["userData"].Type);
			Authorize(order, "O1-500", 8);
			// The guest is bound again before the close, so the refusal below is about the closed
			// order.
			Assert.Equal(HttpStatusCode.OK, Send("close", new { requestId = Guid.NewGuid(), order = Order(order) }).Status);
			Assert.Contains("Can not unbind guest from closed order.", Send("unbindGuestFromOrder", new { orderId = order }).Text);
		}
	}
}
