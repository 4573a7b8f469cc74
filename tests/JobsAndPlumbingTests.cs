/*
 * Runs three groups of tests against the program's HTTP API at localhost:7001: request plumbing on
 * the shared ProgramFixture, scheduled jobs on a JobsProgram fixture, and a start that must fail.
 * JobsProgram prepares a temporary data folder with a config of short or start-time schedules, two
 * aged log files and a main-server data file padded with 501 deleted coupons, starts a
 * MainServerHost, then starts the program and points it at that host. Jobs are never called
 * directly: tests change the main-server file or post orders, then poll the log, the SQLite
 * database or what the host received until the job's effect shows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MainServer;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quarimex.Pos.Tests
{
	[Collection("program")]
	public class PlumbingTests
	{
		private readonly ProgramFixture program;

		public PlumbingTests(ProgramFixture program)
		{
			this.program = program;
		}

		[Fact]
		public void DoubleSlashesReachTheAction()
		{
			Assert.Equal(HttpStatusCode.OK, program.Call(HttpMethod.Get, "http://localhost:7001//api//v1//posConfiguration//ping").Status);
		}

		[Theory]
		[InlineData("?correlationId=11111111-2222-3333-4444-555555555555", null, "11111111-2222-3333-4444-555555555555")]
		[InlineData("", "66666666-2222-3333-4444-555555555555", "66666666-2222-3333-4444-555555555555")]
		[InlineData("", null, null)]
		public void CorrelationIdIsEchoed(string query, string header, string expected)
		{
			var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost:7001/api/v1/posConfiguration/ping" + query);
			if (header != null)
				request.Headers.Add("correlationId", header);
			using (var response = new HttpClient().SendAsync(request).Result)
			{
				// The id comes from the query, or else from the header; when neither is given, any
				// echoed value is accepted as long as it parses as a GUID.
				var echoed = response.Headers.GetValues("correlationId").Single();
				Assert.True(Guid.TryParse(echoed, out _));
				if (expected != null)
					Assert.Equal(expected, echoed);
			}
		}

		[Fact]
		public void ServiceErrorGivesErrorInfoJsonAndHeaders()
		{
			// An empty login and password make the settings update fail with an ArgumentException,
			// which comes back as status 500, with the message both in the JSON description and in
			// the headers.
			var reply = program.Post("api/v1/posConfiguration/updateSettings", new { login = "", password = "" });

			Assert.Equal(HttpStatusCode.InternalServerError, reply.Status);
			Assert.Equal("Login and password must be not empty.", reply.Json.Value<string>("description"));
			Assert.Equal("Login and password must be not empty.", reply.Headers.GetValues("ErrorDescription").Single());
			Assert.Equal("ArgumentException", reply.Headers.GetValues("Code").Single());
			Assert.Equal("ArgumentException", reply.Headers.GetValues("ErrorCode").Single());
			Assert.Equal("500", reply.Headers.GetValues("ErrorStatusCode").Single());
		}

		[Fact]
		public void PosBodyPassesUnWrappingIntact()
		{
			// The body is a ready-made JSON string containing non-ASCII letters, and the error
			// message must quote the user name unchanged.
			var reply = program.Post("api/v1/accessToken", "{\"userName\":\"Пётр Ω\",\"password\":\"x\"}");

			Assert.Contains("Wrong user name [Пётр Ω]", reply.Json.Value<string>("errorMessage"));
		}
	}

	// The program started in a data folder of its own with every job scheduled every few seconds (or once at start).
	public sealed class JobsProgram : IDisposable
	{
		/// <summary>
		/// Static, so the static Status method and the instance methods share one client.
		/// </summary>
		public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://localhost:7001/"), Timeout = TimeSpan.FromMinutes(1) };
		/// <summary>
		/// Every2s is a two-second interval; the start-time jobs get a one-hour value instead.
		/// </summary>
		private const string Every2s = "00:00:02", AtStart = "01:00:00";

		public JobsProgram()
		{
			// Each fixture gets a unique temporary root, which Dispose deletes.
			Root = Path.Combine(Path.GetTempPath(), "pos-jobs-" + Guid.NewGuid().ToString("N"));
			DataFolder = Path.Combine(Root, "iikoCard5");
			Logs = Directory.CreateDirectory(Path.Combine(DataFolder, "Logs")).FullName;
			// SentDataExpirationPeriod is ten seconds, far below the hour by which the cleanup
			// test backdates its expired order.
			var settings = new[]
			{
				("StandaloneMode", "false"), ("SentDataExpirationPeriod", "00:00:10"), ("synchronizeJob.schedule", Every2s),
				("getServerCommandsJob.schedule", Every2s), ("monitoringJob.schedule", Every2s), ("cleanupSentDataJob.schedule", Every2s),
				("cleanupDeletedCouponsJob.schedule", Every2s), ("logPosSettingsJob.schedule", Every2s), ("logVersionJob.schedule", AtStart),
				("indexDefragmentationJob.schedule", AtStart), ("cleanupOldExternalProgramsJob.schedule", AtStart), ("logCompressorJob.schedule", AtStart)
			};
			File.WriteAllText(Path.Combine(DataFolder, "iikoCard5POS.config"), "<configuration><overridableAppSettings>" +
				string.Concat(settings.Select(s => $"<add key=\"{s.Item1}\" value=\"{s.Item2}\" />")) + "</overridableAppSettings></configuration>");
			// One log is 2 days old and one is 40 days old; the compressor test expects the first
			// to be zipped and the second to be deleted.
			OldLog("LoyaltyPos.log.1", 2);
			OldLog("LoyaltyPos.log.2", 40);

			MainServerData = Path.Combine(Root, "main-data.json");
			var data = JObject.Parse(File.ReadAllText(Path.Combine(ProgramFixture.SourceRoot, "stubs", "MainServer", "example-data.json")));
			// The cleanup test expects exactly these 501 deleted coupons to be reported as
			// physically deleted.
			for (var i = 0; i < 501; i++)
				((JArray)data["coupons"]).Add(JObject.FromObject(new { id = Guid.NewGuid(), number = "GONE-" + i, series = new { id = Guid.NewGuid() }, isDeleted = true }));
			File.WriteAllText(MainServerData, data.ToString());
			var port = ProgramFixture.FreePort();
			MainServer = new MainServerHost(port, MainServerData);
			MainServer.Start();

			// A constructor that throws leaves no object for xUnit to dispose, so the catch stops
			// the program and the host itself and then rethrows.
			try
			{
				Start();
				// Connects the program to the host with login pos; the cleanup test later changes
				// the password held in the main-server data away from pos-password and back.
				Post("api/v1/posConfiguration/updateSettings", new { login = "pos", password = "pos-password", mainServerHost = "localhost", bizPortToSync = port });
				Post("api/v1/posConfiguration/forceSynchronize", new { });
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		public string Root { get; }
		public string DataFolder { get; }
		public string Logs { get; }
		public string MainServerData { get; }
		public MainServerHost MainServer { get; }
		public Process Process { get; private set; }
		public bool SawStartingUp { get; private set; }

		// runs the program until it answers ping and has logged "host ready" once more
		public void Start()
		{
			// The count is taken before starting so that the wait needs a new host ready line;
			// after a restart, the earlier lines are still in the log.
			var ready = HostReadyCount();
			Process = Run(Root);
			WaitFor(() =>
			{
				var status = Status("api/v1/posConfiguration/ping");
				// A 503 seen on any poll sets SawStartingUp, which the restart test checks.
				SawStartingUp |= status == HttpStatusCode.ServiceUnavailable;
				// The wait also ends if the process exits, so a crash fails the assert below
				// instead of running into the 120-second limit.
				return Process.HasExited || status == HttpStatusCode.OK && HostReadyCount() > ready;
			}, "the program to start", 120);
			Assert.False(Process.HasExited, "the program ended while starting");
		}

		public int HostReadyCount() => Regex.Matches(LogText(), "host ready").Count;

		public static Process Run(string root) => ProgramFixture.Run(ProgramFixture.Exe, root);

		public static HttpStatusCode Status(string path)
		{
			try
			{
				using (var response = Http.GetAsync(path).Result)
					return response.StatusCode;
			}
			catch (AggregateException)
			{
				// A failed connection, which .Result wraps in an AggregateException, yields 0, a
				// value the server itself never sends.
				return 0;
			}
		}

		public string Post(string path, object body)
		{
			using (var response = Http.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result)
			{
				var text = response.Content.ReadAsStringAsync().Result;
				// Any non-success status fails the test, with the path and the reply text in the
				// message.
				Assert.True(response.IsSuccessStatusCode, path + ": " + text);
				return text;
			}
		}

		public string LogText() => ProgramFixture.ReadLog(DataFolder);

		public long Count(string sql)
		{
			// Opens the program's SQLite database in the data folder for each query; sql must
			// return one scalar, which is converted to long.
			using (var connection = new SqliteConnection($"Data Source={Path.Combine(DataFolder, "iikoCard5POS.db")}"))
			{
				connection.Open();
				using (var command = new SqliteCommand(sql, connection))
					return Convert.ToInt64(command.ExecuteScalar());
			}
		}

		public void EditMainData(Action<JObject> edit)
		{
			var data = JObject.Parse(File.ReadAllText(MainServerData));
			edit(data);
			File.WriteAllText(MainServerData, data.ToString());
		}

		public static void WaitFor(Func<bool> condition, string what, int seconds = 40)
		{
			var watch = Stopwatch.StartNew();
			// The condition is checked first, so one that is already true returns at once;
			// otherwise it is polled every 100 ms until the given number of seconds has elapsed.
			while (!condition())
			{
				Assert.True(watch.Elapsed.TotalSeconds < seconds, "waited in vain for " + what);
				Thread.Sleep(100);
			}
		}

		public void Dispose()
		{
			// Stops the program before the host, then deletes the folder; an IOException, such as
			// one from a file still held open, leaves the folder behind instead of failing the
			// run.
			ProgramFixture.Stop(Process);
			MainServer.Dispose();
			try
			{
				Directory.Delete(Root, true);
			}
			catch (IOException)
			{
			}
		}

		private void OldLog(string name, int daysOld)
		{
			var file = Path.Combine(Logs, name);
			File.WriteAllText(file, "old log");
			// Backdating the write time is what makes the file count as an old log.
			File.SetLastWriteTime(file, DateTime.Now.AddDays(-daysOld));
		}
	}

	[CollectionDefinition("jobs program")]
	public class JobsProgramCollection : ICollectionFixture<JobsProgram>
	{
	}

	[Collection("jobs program")]
	public class JobsTests
	{
		private readonly JobsProgram program;

		public JobsTests(JobsProgram program)
		{
			this.program = program;
		}

		[Theory]
		[InlineData("logPosSettingsJob", "Current PosSettings: Login: pos")]
		[InlineData("logVersionJob", "Version 5.0.0.0, time zone")]
		[InlineData("indexDefragmentationJob", "Indexes rebuilt and database compacted.")]
		[InlineData("cleanupOldExternalProgramsJob", "Cleaning up out-dated")]
		public void JobWritesItsLog(string job, string text)
		{
			// The scheduling line must already be in the log from the start; the test then waits
			// for the job's own output.
			Assert.Contains($"Job {job} scheduled", program.LogText());
			JobsProgram.WaitFor(() => program.LogText().Contains(text), text);
		}

		[Fact]
		public void LogCompressorZipsOldLogsAndDeletesExpiredOnes()
		{
			// The test waits for the 40-day log to disappear; the checks after it expect the 2-day
			// log to be replaced by a zip whose name starts with its own, and the live log to be
			// kept.
			JobsProgram.WaitFor(() => !File.Exists(Path.Combine(program.Logs, "LoyaltyPos.log.2")), "old logs handled");
			var files = Directory.GetFiles(program.Logs).Select(Path.GetFileName).ToList();

			Assert.Contains(files, f => f.StartsWith("LoyaltyPos.log.1.") && f.EndsWith(".zip"));
			Assert.DoesNotContain(files, f => f == "LoyaltyPos.log.1" || f.StartsWith("LoyaltyPos.log.2"));
			Assert.Contains("LoyaltyPos.log", files);
		}

		[Fact]
		public void CleanupDeletedCouponsRemovesThemInBatches()
		{
			JobsProgram.WaitFor(() => program.LogText().Contains("501 coupon(s) has been physically deleted"), "deleted coupons removed");
			// Removes every coupon that has an isDeleted key from the main-server data; otherwise
			// each synchronization could bring them back.
			program.EditMainData(d => d["coupons"] = new JArray(d["coupons"].Where(c => c["isDeleted"] == null)));

			JobsProgram.WaitFor(() => program.Count("select count(*) from Coupon where IsDeleted = 1") == 0, "no deleted coupons synchronized again");
			// A coupon that is not marked deleted must remain, exactly once.
			Assert.Equal(1, program.Count("select count(*) from Coupon where Number = 'WELCOME-1'"));
		}

		[Fact]
		public void ServiceJobsCallTheirServices()
		{
			// Counting first means that only a synchronization after this point satisfies the
			// wait.
			var synchronized = Regex.Matches(program.LogText(), "Synchronized with the main server").Count;

			JobsProgram.WaitFor(() => Regex.Matches(program.LogText(), "Synchronized with the main server").Count > synchronized, "synchronizeJob");
			// The ?. together with == true treats a section the host has not received yet as not
			// done.
			JobsProgram.WaitFor(() => program.MainServer.Received()["commandAnswers"]?.Any(a => (string)a["type"] == "Synchronize") == true, "getServerCommandsJob");
			JobsProgram.WaitFor(() => program.MainServer.Received()["monitoring"]?.SelectMany(m => m["events"]).Any(e => (string)e["type"] == "OfflineStart") == true, "monitoringJob");
		}

		// an expired order goes with its transactions (the cancel one too) once all were exported; a fresh one and one with unsent transactions stay
		[Fact]
		public void CleanupSentDataRemovesOnlyExportedExpiredOrders()
		{
			// fresh opens now and expired an hour ago, well past the ten-second expiration; unsent
			// is closed later, while exports fail.
			Guid fresh = Guid.NewGuid(), expired = Guid.NewGuid(), unsent = Guid.NewGuid();
			foreach (var (id, openTime) in new[] { (fresh, DateTime.Now), (expired, DateTime.Now.AddHours(-1)) })
			{
				var order = NewOrder(id, "J-1", openTime);
				program.Post("api/v1/update", new { requestId = Guid.NewGuid(), order, coupons = new string[0], activatedManualConditions = new Guid[0], paymentMarketingCampaigns = new Guid[0] });
				// Track 1234567890 must match a guest in the example data; the authorize binds
				// that guest before the close and the refund.
				program.Post("api/v1/authorize", new { requestId = Guid.NewGuid(), orderId = id, authData = new { credential = "1234567890", searchScope = 2 } });
				program.Post("api/v1/close", new { requestId = Guid.NewGuid(), order });
				program.Post("api/v1/refund", new { requestId = Guid.NewGuid(), orderId = id });
			}
			// Shows that the Cancel transaction exists before the wait, so its absence afterwards
			// comes from the cleanup.
			Assert.Equal(1, program.Count($"select count(*) from PosTransaction where {Of(expired)} and Kind = 'Cancel'"));
			// Waits until all of the fresh order's transactions are sent and all of the expired
			// order's are gone; the assert after it checks that the fresh order still has rows.
			JobsProgram.WaitFor(() => program.Count($"select count(*) from PosTransaction where {Of(fresh)} and IsSent = 0") == 0
				&& program.Count($"select count(*) from PosTransaction where {Of(expired)}") == 0, "the expired order removed once exported");
			Assert.True(program.Count($"select count(*) from PosTransaction where {Of(fresh)}") > 0, "removed before it expired");

			// The test changes the pos password in the main-server data to make exports fail; the
			// finally block puts it back so that later tests can synchronize.
			program.EditMainData(d => d["pos"]["password"] = "refused");
			try
			{
				// This order is closed with no update or authorize and is already an hour old, so
				// the cleanup finds its transactions unsent.
				program.Post("api/v1/close", new { requestId = Guid.NewGuid(), order = NewOrder(unsent, "J-2", DateTime.Now.AddHours(-1)) });
				JobsProgram.WaitFor(() => program.LogText().Contains($"Not all transactions are exported for order with Id = {unsent}"), "cleanup of the expired orders");

				Assert.True(program.Count($"select count(*) from PosTransaction where {Of(unsent)}") > 0);
			}
			finally
			{
				program.EditMainData(d => d["pos"]["password"] = "pos-password");
			}
		}

		// the restart stops the process as SIGTERM does (Quartz and the web host), then the program comes back on its data
		[Fact]
		public void RestartCommandEndsTheProcessAndTheProgramComesBackOnItsData()
		{
			var started = program.HostReadyCount();
			var stopped = Regex.Matches(program.LogText(), "Shutdown complete").Count;
			// A Restart command added to the main-server data is picked up by getServerCommandsJob
			// on its two-second schedule.
			program.EditMainData(d => ((JArray)d["commands"]).Add(JObject.FromObject(new { id = Guid.NewGuid(), type = "Restart" })));

			Assert.True(program.Process.WaitForExit(60000));
			// The exit must be clean, and exactly one more Shutdown complete line must appear.
			Assert.Equal(0, program.Process.ExitCode);
			Assert.Equal(stopped + 1, Regex.Matches(program.LogText(), "Shutdown complete").Count);
			JobsProgram.WaitFor(() => program.HostReadyCount() > started && JobsProgram.Status("api/v1/posConfiguration/ping") == HttpStatusCode.OK, "the program to come back", 60);
			Assert.True(ProgramFixture.StopCameBack(program.LogText()), "the program that came back did not stop");
			// Once the process that came back has stopped, nothing answers ping and Status returns
			// 0; Start then runs the program again for the remaining tests.
			Assert.Equal(0, (int)JobsProgram.Status("api/v1/posConfiguration/ping"));
			program.Start();
			Assert.True(program.SawStartingUp, "no 503 while the database was initialized");
		}

		/// <summary>
		/// The column is matched against hex in ToByteArray order, in which the first three groups
		/// are byte-reversed: 00112233-4455-6677-8899-aabbccddeeff gives
		/// 33221100554477668899AABBCCDDEEFF, the upper-case form that SQLite's hex also produces.
		/// </summary>
		private static string Of(Guid orderId) => $"hex(OrderId) = '{BitConverter.ToString(orderId.ToByteArray()).Replace("-", "")}'";

		private static object NewOrder(Guid id, string number, DateTime openTime) => new
		{
			id, number, openTime, sum = 100, sumAfterDiscount = 100,
			items = new[] { new { id = Guid.NewGuid(), productCode = "P1", productName = "Tea", amount = 1, sum = 100, sumAfterDiscount = 100 } }
		};
	}

	public class StartFailureTests
	{
		[Fact]
		public void ErrorDuringStartIsLoggedAndEndsWithExitCode1()
		{
			var root = Path.Combine(Path.GetTempPath(), "pos-broken-" + Guid.NewGuid().ToString("N"));
			var folder = Directory.CreateDirectory(Path.Combine(root, "iikoCard5")).FullName;
			// 4096 generated bytes take the place of the database file, and the start is expected
			// to end with exit code 1 and a fatal line in the log.
			File.WriteAllBytes(Path.Combine(folder, "iikoCard5POS.db"), Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray());

			var process = JobsProgram.Run(root);

			Assert.True(process.WaitForExit(60000));
			Assert.Equal(1, process.ExitCode);
			Assert.Contains("Fatal error. Exception while starting", File.ReadAllText(Path.Combine(folder, "Logs", "LoyaltyPos.log")));
			Directory.Delete(root, true);
		}
	}
}
