/*
 * Drives the program's order API end to end against the shared fixture. Each test checks a guest
 * in on a fresh order, then pays, cancels, closes, refunds, resets or aborts it. It reads back
 * payment limits from getPayments, refill sums from getRefillSum and the transactions that a
 * forced synchronization pushes to the main server. The constructor runs Prepare before every
 * test; Prepare extends the main server's data file once with the programs, campaigns, guests,
 * certificates and coupon these tests need, then synchronizes the POS. An order's number is
 * derived from its id, so an order can be addressed either way.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quarimex.Pos.Tests
{
	// pay, close, refund, reset, abort and bindCertificate on orders of two ORD2 items (70 and 50, 10% off by the example campaign),
	// with the deposit, bonus and certificate payment campaigns and the guests and certificates that Prepare adds to the main server
	[Collection("program")]
	public class OrderPaymentTests
	{
		/// <summary>
		/// Prepare creates the deposit and certificate wallets; it doesn't create the bonus wallet
		/// but binds campaign 3 to it and gives each payer a balance of 1 in it.
		/// </summary>
		private const string Deposit = "d2000000-0000-0000-0000-000000000001";
		private const string Bonuses = "d0000000-0000-0000-0000-000000000001";
		private const string Certificates = "d2000000-0000-0000-0000-000000000002";
		private readonly ProgramFixture program;

		public OrderPaymentTests(ProgramFixture program)
		{
			this.program = program;
			// Runs for every test, since xUnit builds a new instance per test; Prepare returns
			// early once its data is in place.
			Prepare();
		}

		[Fact]
		public void PaymentsKeepLimitsAndOverdraftOnlyWithinOfflinePeriod()
		{
			var order = Checkin(1);
			Assert.Equal(50m, Limit(order, Deposit)); // the action's max sum 80 capped by the balance 50
			Assert.Equal(63m, Limit(order, Bonuses)); // bonus balance 1: one item, the most expensive (70 less 10%)

			// 60 exceeds the limit of 50, so the payment is refused and nothing is taken, as the
			// next limit of 20 after paying 30 shows.
			Assert.Equal(HttpStatusCode.BadRequest, Pay(order, Deposit, 60).Status);
			var payment = Guid.NewGuid();
			// The transaction id is kept so cancelPay can name this payment later; 50 - 30 leaves
			// the limit at 20.
			Assert.Equal(HttpStatusCode.OK, Pay(order, Deposit, 30, payment).Status);
			Assert.Equal(20m, Limit(order, Deposit));
			// The limit must stay 20 after a further 10 under a new transaction id, and cancelling
			// the first transaction must bring back the full 50.
			Assert.Equal(HttpStatusCode.OK, Pay(order, Deposit, 10).Status);
			Assert.Equal(20m, Limit(order, Deposit));
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/cancelPay", new { orderId = order, transactionId = payment }).Status);
			Assert.Equal(50m, Limit(order, Deposit));

			var anonymous = Guid.NewGuid(); // no guest: the certificate alone pays
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/update", new { requestId = Guid.NewGuid(), order = Order(anonymous, Number(anonymous)) }).Status);
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/bindCertificate", new { orderId = anonymous, certificateNumber = "ORD2-CERT-7" }).Status);
			// The certificate's limit is read first so the test needn't know it; paying 40 must
			// change it and cancelling must restore it exactly.
			var certificateLimit = Limit(anonymous, Certificates);
			var certificatePayment = Guid.NewGuid();
			Assert.Equal(HttpStatusCode.OK, Pay(anonymous, Certificates, 40, certificatePayment).Status);
			Assert.NotEqual(certificateLimit, Limit(anonymous, Certificates));
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/cancelPay", new { orderId = anonymous, transactionId = certificatePayment }).Status);
			Assert.Equal(certificateLimit, Limit(anonymous, Certificates));

			// The main server's data is saved and restored in finally, because every test in the
			// collection shares this file and the POS's synchronized state.
			var data = File.ReadAllText(program.MainServerData);
			try
			{
				// A lone brace is not valid JSON; the test expects the forced synchronization to
				// fail on it, which puts the POS into its offline period.
				File.WriteAllText(program.MainServerData, "{");
				Assert.NotEqual(HttpStatusCode.OK, program.Post("api/v1/posConfiguration/forceSynchronize", new { }).Status);
				// Offline, the deposit limit is the action's max sum 80, no longer capped by the
				// balance 50, and the bonus limit covers both items: 63 + 45 (50 less 10%) = 108.
				Assert.Equal(80m, Limit(order, Deposit));
				Assert.Equal(108m, Limit(order, Bonuses));
				// 70 is over the balance of 50 but within 80: an overdraft that the offline period
				// allows.
				Assert.Equal(HttpStatusCode.OK, Pay(order, Deposit, 70).Status);

				// Opens the program's SQLite database directly and ages its last exchange date by
				// four days, moving the POS past the offline period without waiting.
				using (var db = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection())
				{
					db.ConnectionString = "Data Source=" + Path.Combine(program.DataFolder, "iikoCard5POS.db");
					db.Open();
					var command = db.CreateCommand();
					// The update has no where clause, so every row of ExchangeState gets the date,
					// written as text in the format the query spells out.
					command.CommandText = $"update ExchangeState set LastExchangeDate = '{DateTime.Now.AddDays(-4):yyyy-MM-dd HH:mm:ss.fffffff}'";
					command.ExecuteNonQuery();
				}
				Assert.Null(Limit(order, Deposit)); // balance 50 - 70, no overdraft after the offline period
				// With the offline period over, the bonus limit falls back to the single item: 63.
				Assert.Equal(63m, Limit(order, Bonuses));
			}
			finally
			{
				// Restoring the file and synchronizing again brings the POS back in line with the
				// main server for later tests.
				File.WriteAllText(program.MainServerData, data);
				program.Post("api/v1/posConfiguration/forceSynchronize", new { });
			}
		}

		[Fact]
		public void CloseCommitsPaymentsRefillsCategorySmsCounterAndCouponOnce()
		{
			var order = Checkin(2);
			var number = Number(order);
			// The order is sent again with a coupon so that closing activates it; the coupon is
			// not reusable.
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/update", new { requestId = Guid.NewGuid(), order = Order(order, number), coupons = new[] { "ORD2-COUPON" } }).Status);
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/bindCertificate", new { orderId = order, certificateNumber = "ORD2-CERT-1" }).Status);
			Assert.Equal(120m, Limit(order, Certificates)); // the update stored the items without discounts
			// One pay call with one transaction holding two payments: 30 from the deposit and 40
			// from the bound certificate.
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/pay", new
			{
				orderId = order,
				transactionId = Guid.NewGuid(),
				payments = new[] { new { walletId = Deposit, sum = 30m }, new { walletId = Certificates, sum = 40m } }
			}).Status);

			Assert.Equal(HttpStatusCode.OK, Close(order, number).Status);

			// A second close of the same order must be refused, even though it carries a new
			// request id.
			var again = Close(order, number);
			Assert.Equal(HttpStatusCode.BadRequest, again.Status);
			Assert.Contains("already processed", again.Json.Value<string>("errorMessage"));
			Assert.Equal(12.4m, RefillSum(order)); // 5% of 108 by the example campaign and 7 by the deposit campaign
			// Ten transactions are expected: one payment per wallet, refills by the example and
			// deposit campaigns, two SMS (the deposit campaign has an SMS template on its pay
			// action and a SendSms action), plus category, counter, coupon and close. They are
			// sorted, so the order in which they were sent doesn't matter.
			var sent = Sent(order);
			Assert.Equal(new[]
			{
				"ChangeCounterValueTransaction", "CloseOrderTransaction", "CouponActivationTransaction", "PayFromBalanceTransaction", "PayFromBalanceTransaction",
				"RefillWalletFromOrderTransaction", "RefillWalletFromOrderTransaction", "SendSmsTransaction", "SendSmsTransaction", "SetGuestCategoryTransaction"
			}, sent.Select(t => (string)t["type"]).OrderBy(t => t));
			// Each SMS must carry a die time still in the future when checked; the assertion's
			// message prints the offending transaction.
			Assert.All(sent.Where(t => (string)t["type"] == "SendSmsTransaction"), sms => Assert.True((DateTimeOffset)sms["smsDieTime"] > DateTimeOffset.Now, sms.ToString()));
		}

		[Theory]
		[InlineData("refundExternal", 0)]
		[InlineData("abort", 0)]
		[InlineData("reset", 12.4)]
		public void ClosedOrderRefundAndAbortCancelRefills(string action, decimal refillsLeft)
		{
			// refundExternal and abort must drop both refills (12.4 → 0), while reset leaves a
			// closed order's refills in place.
			var order = Checkin(3);
			var number = Number(order);
			Assert.Equal(HttpStatusCode.OK, Close(order, number).Status);

			// refundExternal finds the order by number and sum (120, the order's total); the other
			// actions use a request id and the order id.
			var body = action == "refundExternal" ? (object)new { orderNumber = number, orderSum = 120 } : new { requestId = Guid.NewGuid(), orderId = order };
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/" + action, body).Status);

			Assert.Equal(refillsLeft, RefillSum(order));
			var sent = Sent(order);
			// Only abort sends an AbortOrderTransaction, carrying the order sum 120; for the other
			// actions the lookup yields null.
			Assert.Equal(action == "abort" ? 120m : (decimal?)null, sent.FirstOrDefault(t => (string)t["type"] == "AbortOrderTransaction")?.Value<decimal>("sum"));
			// The close's counter change is there in every case; abort adds a second one.
			Assert.Equal(action == "abort" ? 2 : 1, sent.Count(t => (string)t["type"] == "ChangeCounterValueTransaction"));
		}

		[Theory]
		[InlineData("refund")]
		[InlineData("reset")]
		public void OpenOrderRefundResetAndAbortDropPayments(string action)
		{
			// A payment of 30 leaves the deposit limit at 20; a refund or reset of the still open
			// order must bring it back to the full balance 50.
			var order = Checkin(4);
			Assert.Equal(HttpStatusCode.OK, Pay(order, Deposit, 30).Status);
			Assert.Equal(20m, Limit(order, Deposit));

			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/" + action, new { requestId = Guid.NewGuid(), orderId = order }).Status);

			Assert.Equal(50m, Limit(order, Deposit));
		}

		[Theory]
		[InlineData("ORD2-CERT-X", "The certificate is not found.")]
		[InlineData("ORD2-CERT-2", "Certificate ORD2-CERT-2 was blocked on 01.03.2024: lost.")]
		[InlineData("ORD2-CERT-3", "The certificate is expired.")]
		[InlineData("ORD2-CERT-4", "The certificate is not activated.")]
		[InlineData("ORD2-CERT-5", "The certificate balance is empty.")]
		[InlineData("ORD2-CERT-6", "Certificate ORD2-CERT-6 belongs to another guest.")]
		[InlineData("refund 121", "Order with number {0} has different sum.")]
		[InlineData("refund unknown", "Order with number unknown not found.")]
		public void RefusalsGiveTheirMessages(string input, string message)
		{
			// Each prepared certificate breaks one rule: 2 is blocked, 3 expired, 4 has no
			// activation date, 5 has a zero balance, 6 is bound to another guest's id, and X is
			// not in the data.
			var order = Checkin(4);
			// Only the different-sum case needs the real order number; the checked-in order's sum
			// is 120, so 121 mismatches.
			var number = input == "refund 121" ? Number(order) : "unknown";
			var reply = input.StartsWith("refund")
				? program.Post("api/v1/refundExternal", new { orderNumber = number, orderSum = 121 })
				: program.Post("api/v1/bindCertificate", new { orderId = order, certificateNumber = input });

			Assert.Equal(HttpStatusCode.BadRequest, reply.Status);
			// Puts the number into the {0} placeholder, and turns escaped line breaks in the raw
			// reply into spaces so a message spread over lines still matches.
			Assert.Contains(string.Format(message, number), reply.Text.Replace("\\n", " "));
		}

		[Fact]
		public void FrontMonitoringDataReachesTheMainServerAndEmptyIsRefused()
		{
			// This post's status isn't checked; the wait below proves that the data went through
			// the monitoring job to the main server.
			program.Post("api/v1/postFrontMonitoringData", new { data = "{\"front\":1}" });
			// Empty data is refused with 500, not 400.
			Assert.Equal(HttpStatusCode.InternalServerError, program.Post("api/v1/postFrontMonitoringData", new { data = "" }).Status);

			JobsProgram.WaitFor(() => program.MainServer.Received()["monitoring"]?.SelectMany(m => m["events"])
				.Any(e => (string)e["type"] == "FrontMonitoring" && (string)e["data"] == "{\"front\":1}") == true, "the data sent by the monitoring job");
		}

		/// <summary>
		/// Without a transaction id from the caller, each call is a new transaction.
		/// </summary>
		private Reply Pay(Guid order, string wallet, decimal sum, Guid? transaction = null) =>
			program.Post("api/v1/pay", new { orderId = order, transactionId = transaction ?? Guid.NewGuid(), payments = new[] { new { walletId = wallet, sum } } });

		/// <summary>
		/// Uses a fresh request id on every call, so a repeated close is a new request for the same
		/// order; the body keeps the same id and number.
		/// </summary>
		private Reply Close(Guid order, string number) => program.Post("api/v1/close", new { requestId = Guid.NewGuid(), order = Order(order, number) });

		private decimal RefillSum(Guid order) => program.Post("api/v1/getRefillSum", new { orderId = order }).Json.Value<decimal>("sum");

		private decimal? Limit(Guid order, string wallet)
		{
			// Takes the first campaign info for the wallet whose paymentLimit is not empty and
			// returns its maxSum. Returns null when no campaign offers a limit for the wallet, as
			// after an overdraft past the offline period.
			var reply = program.Post("api/v1/getPayments", new { requestId = Guid.NewGuid(), orderId = order });
			Assert.Equal(HttpStatusCode.OK, reply.Status);
			return reply.Json["applicableMarketingCampaignInfos"].FirstOrDefault(i => (string)i["walletId"] == wallet && i["paymentLimit"].HasValues)
				?["paymentLimit"].Value<decimal>("maxSum");
		}

		private JToken[] Sent(Guid order)
		{
			// The forced synchronization pushes the POS's pending transactions, so it must run
			// before the main server's received list is read.
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/posConfiguration/forceSynchronize", new { }).Status);
			return program.MainServer.Received()["transactions"].Where(t => (Guid?)t["orderId"] == order).ToArray();
		}

		/// <summary>
		/// The first 12 hex digits of the id, so an order's number always follows from its id.
		/// </summary>
		private static string Number(Guid order) => order.ToString("N").Substring(0, 12);

		/// <summary>
		/// Sum 120 is the two items, 70 + 50, sent with no discount applied.
		/// </summary>
		private static object Order(Guid id, string number) => new
		{
			id,
			number,
			openTime = DateTime.Now,
			sum = 120,
			sumAfterDiscount = 120,
			items = new[] { Item("Tea", 70), Item("Cake", 50) }
		};

		private static object Item(string name, decimal sum) =>
			new { id = Guid.NewGuid(), productCode = "ORD2", productName = name, amount = 1, sum, sumAfterDiscount = sum };

		// guest n: phone +7900555000n, deposit 50, bonuses 1
		private Guid Checkin(int guest)
		{
			// Opens a new order for the prepared guest found by phone; a reply other than 200
			// fails with the reply's text as the message.
			var id = Guid.NewGuid();
			var reply = program.Post("api/v1/checkin", new
			{
				requestId = Guid.NewGuid(),
				order = Order(id, Number(id)),
				authData = new { credential = "+7900555000" + guest, searchScope = "ByPhoneNumber" },
				applicableMarketingCampaignIds = new Guid[0]
			});
			Assert.True(reply.Status == HttpStatusCode.OK, reply.Text);
			return id;
		}

		private void Prepare()
		{
			// If the data already holds the first certificate, an earlier test of this fixture has
			// extended it; adding again would duplicate every id.
			var data = JObject.Parse(File.ReadAllText(program.MainServerData));
			if (data.ToString().Contains("ORD2-CERT-1"))
				return;
			// Serializes an anonymous object and puts its id first.
			JObject Id(string id, object rest)
			{
				var json = JObject.FromObject(rest);
				json.AddFirst(new JProperty("id", id));
				return json;
			}
			// One OnCloseCheck binding per campaign, triggered when the order contains an ORD2
			// product; n stays a single digit, which keeps the built ids well-formed GUIDs.
			JObject Binding(int n, params object[] actions) => Id($"e2100000-0000-0000-0000-00000000000{n}", new
			{
				section = "OnCloseCheck",
				conditions = new[] { new { id = Guid.NewGuid(), kind = "OrderContainsProduct", settings = new { productCodes = new[] { "ORD2" } } } },
				actions = actions.Select(a => Id(Guid.NewGuid().ToString(), a)).ToArray()
			});
			JObject Campaign(int n, JObject binding) => Id($"e2000000-0000-0000-0000-00000000000{n}", new { name = "ORD2 " + n, isActive = true, bindings = new[] { binding } });

			// The category that the deposit campaign's ChangeGuestCategory action adds payers to.
			data["categories"].Value<JArray>().Add(Id("c2000000-0000-0000-0000-000000000001", new { name = "Payers" }));
			((JArray)data["programs"].First(p => (string)p["id"] == "b0000000-0000-0000-0000-000000000001")["campaigns"]).Add(Campaign(3, Binding(3, new { name = "pay", kind = "PaymentFromBalance", settings = new { } })));
			((JArray)data["programs"]).Add(Id("b2000000-0000-0000-0000-000000000001", new
			{
				name = "Deposit", programType = "Deposit", isActive = true, isSendSms = true,
				wallets = new[] { new { id = Deposit, name = "Deposit", isActive = true } },
				campaigns = new[]
				{
					Campaign(1, Binding(1, new { name = "pay", kind = "PaymentFromBalance", settings = new { maxSum = 80, smsTemplate = "Paid, {Name}" } }, new { name = "refill", kind = "BonusAccrual", settings = new { sum = 7 } },
						new { name = "category", kind = "ChangeGuestCategory", settings = new { categoryId = "c2000000-0000-0000-0000-000000000001", mode = "Add" } },
						new { name = "sms", kind = "SendSms", settings = new { text = "Thanks" } },
						new { name = "counter", kind = "ChangeCounter", settings = new { counterId = "c3000000-0000-0000-0000-000000000001", diff = 1 } }))
				}
			}));
			((JArray)data["programs"]).Add(Id("b2000000-0000-0000-0000-000000000002", new
			{
				name = "Certificates", programType = "Certificate", isActive = true,
				wallets = new[] { new { id = Certificates, name = "Certificates", isActive = true } },
				campaigns = new[] { Campaign(2, Binding(2, new { name = "pay", kind = "PaymentFromBalance", settings = new { } })) }
			}));
			// Creates campaignWalletBindings when the data has none; campaigns 1, 2 and 3 are each
			// tied to the wallet their pay action spends.
			var bindings = (JArray)(data["campaignWalletBindings"] ?? (data["campaignWalletBindings"] = new JArray()));
			foreach (var (campaign, wallet) in new[] { (1, Deposit), (2, Certificates), (3, Bonuses) })
				bindings.Add(Id(Guid.NewGuid().ToString(), new { marketingCampaignId = $"e2000000-0000-0000-0000-00000000000{campaign}", walletId = wallet }));
			// Checkin(n) finds guest n by this phone.
			for (var n = 1; n <= 4; n++)
			{
				((JArray)data["guests"]).Add(Id($"f2000000-0000-0000-0000-00000000000{n}", new
				{
					name = "Payer" + n, phone = "+7900555000" + n,
					wallets = new[] { new { id = Guid.NewGuid(), walletId = Deposit, balance = 50 }, new { id = Guid.NewGuid(), walletId = Bonuses, balance = 1 } }
				}));
			}
			var certificates = (JArray)data["certificates"];
			for (var n = 1; n <= 7; n++)
			{
				// Balance is 300 except for 5; only 2 is blocked, only 4 lacks an activation date
				// and only 3 has the earlier expiration, so 1 and 7 pass every check.
				var certificate = Id($"91200000-0000-0000-0000-00000000000{n}", new
				{
					number = "ORD2-CERT-" + n, series = new { id = Guid.NewGuid() }, certificateType = "Nominal", balance = n == 5 ? 0 : 300,
					activationDate = n == 4 ? (DateTime?)null : new DateTime(2024, 2, 1), expirationDate = new DateTime(n == 3 ? 2024 : 2099, 3, 1),
					isBlocked = n == 2, blockDate = new DateTime(2024, 3, 1), blockReason = "lost"
				});
				if (n == 6)
					certificate["mainServerGuestId"] = "f0000000-0000-0000-0000-000000000001";
				certificates.Add(certificate);
			}
			((JArray)data["coupons"]).Add(Id(Guid.NewGuid().ToString(), new { number = "ORD2-COUPON", series = new { id = Guid.NewGuid() }, reusable = false }));
			// Written back and synchronized so the POS has the new data before the test body runs.
			File.WriteAllText(program.MainServerData, data.ToString());
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/posConfiguration/forceSynchronize", new { }).Status);
		}
	}
}
