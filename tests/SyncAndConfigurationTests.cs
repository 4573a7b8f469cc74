/*
 * Covers synchronization, commands and configuration in two ways. SyncAndConfigurationTests uses
 * the shared program: it rewrites the main server's data file, triggers an exchange through
 * forceSynchronize, sync or forceGetCommands, and reads the result back through guest lookups or
 * the main server's received data. OwnConfigurationTests copies the program's binaries into a
 * private root, switches the database type to LocalDb and runs one long scenario. The scenario
 * goes from standalone, to connected to its own main server, to a main server that stops
 * answering, to CleanDatabase and Restart commands, and ends by stopping the restarted program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using MainServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quarimex.Pos.Tests
{
	[Collection("program")]
	public class SyncAndConfigurationTests
	{
		private const string Configuration = "api/v1/posConfiguration/";
		private readonly ProgramFixture program;

		public SyncAndConfigurationTests(ProgramFixture program)
		{
			this.program = program;
		}

		[Theory]
		[InlineData("restartLocalDbInstance", "login=pos&password=wrong", "Wrong login or password.")]
		[InlineData("backupLocalDbInstance?login=pos&password=pos-password", "", "Login and password must be not empty.")] // not read from the address
		[InlineData("grantAccess", "login=other&password=pos-password&userName=u", "Wrong login or password.")]
		public void LocalDbCallsRefuseWrongLoginFirst(string call, string form, string message)
		{
			// Credentials travel as a url-encoded form body; the grantAccess case has the right
			// password but a wrong login.
			var reply = program.Call(HttpMethod.Post, Configuration + call, ProgramFixture.Form(form));

			Assert.Equal("AuthenticationException", reply.Json.Value<string>("code"));
			Assert.Equal(message, reply.Json.Value<string>("message"));
		}

		[Fact]
		public void ForceSynchronizePullsInsertsUpdatesAndDeletions()
		{
			// The id in N format serves as both card track and card number, so the guest can be
			// looked up by it.
			var id = Guid.NewGuid();
			var track = id.ToString("N");
			EditMain(data => ((JArray)data["guests"]).Add(Guest(id, track, "Gina", 10)));
			Sync();
			Assert.Equal("Gina", FindGuest(track).Value<string>("name"));

			EditMain(data =>
			{
				GuestOf(data, id)["name"] = "Gina2";
				// Index 0 is the one wallet that Guest creates, and the balance is read back from
				// the same index.
				GuestOf(data, id)["wallets"][0]["balance"] = 20;
			});
			Sync();
			Assert.Equal("Gina2", FindGuest(track).Value<string>("name"));
			Assert.Equal(20m, Wallets(track)[0].Value<decimal>("balance"));

			// A guest flagged as deleted on the main server must disappear from the POS; FindGuest
			// then yields null.
			EditMain(data => GuestOf(data, id)["isDeleted"] = true);
			Sync();
			Assert.Null(FindGuest(track));
		}

		[Fact]
		public void SyncPushesNotExportedTransactionsOnce()
		{
			var orderId = Guid.NewGuid();
			var order = new { id = orderId, number = "sync-1", openTime = DateTime.Now, sum = 100, sumAfterDiscount = 100,
				items = new[] { new { id = Guid.NewGuid(), productCode = "P1", productName = "Tea", amount = 1, sum = 100, sumAfterDiscount = 100 } } };
			Sync();
			// P1 is not an ORD2 product, so the ORD2 campaigns' product condition doesn't match
			// this order.
			Assert.Equal(HttpStatusCode.OK, program.Post("api/v1/close", new { requestId = Guid.NewGuid(), order }).Status);

			// A GET on sync pushes the closed order's transactions; the count taken here is the
			// baseline.
			Assert.Equal(HttpStatusCode.OK, program.Call(HttpMethod.Get, "api/v1/sync").Status);
			var sent = SentFor(orderId);
			Assert.Contains("CloseOrderTransaction", sent.Select(t => (string)t["type"]));

			// Neither the operational sync nor a second full sync may send those transactions
			// again, so the count must stay the same.
			Assert.Equal(HttpStatusCode.OK, program.Call(HttpMethod.Get, "api/v1/syncOperational").Status);
			Assert.Equal(HttpStatusCode.OK, program.Call(HttpMethod.Get, "api/v1/sync").Status);
			Assert.Equal(sent.Count, SentFor(orderId).Count);
		}

		[Fact]
		public void UnknownCardMakesThePosFetchTheGuest()
		{
			var id = Guid.NewGuid();
			// The POS synchronizes before the guest is added, so it can learn of the guest only by
			// asking the main server when the unknown track is looked up.
			Sync();
			EditMain(data => ((JArray)data["guests"]).Add(Guest(id, id.ToString("N"), "Fetched", 7)));

			// Wallets runs before FindGuest, so this lookup is the one that must fetch the guest.
			Assert.Equal(7m, Wallets(id.ToString("N"))[0].Value<decimal>("balance"));
			Assert.Equal("Fetched", FindGuest(id.ToString("N")).Value<string>("name"));
		}

		[Fact]
		public void ForceGetCommandsCarriesOutAndAnswersEachCommand()
		{
			// The forceGetCommands call must carry out the Synchronize command, which brings in
			// the added guest, and answer the unknown type with a failure message.
			string sync = Guid.NewGuid().ToString(), bogus = Guid.NewGuid().ToString(), guest = Guid.NewGuid().ToString("N");
			EditMain(data =>
			{
				((JArray)data["guests"]).Add(Guest(Guid.NewGuid(), guest, "ByCommand", 1));
				data["commands"] = JArray.FromObject(new[] { new { id = sync, type = "Synchronize" }, new { id = bogus, type = "Bogus" } });
			});

			Assert.Equal(HttpStatusCode.OK, program.Post(Configuration + "forceGetCommands", new { }).Status);

			var answers = program.MainServer.Received()["commandAnswers"];
			Assert.True(answers.Single(a => (string)a["commandId"] == sync).Value<bool>("success"));
			Assert.Equal("Unknown command 'Bogus'", answers.Single(a => (string)a["commandId"] == bogus).Value<string>("message"));
			Assert.Equal("ByCommand", FindGuest(guest).Value<string>("name"));
		}

		/// <summary>
		/// One card whose track and number are the same string, and one wallet with the given
		/// balance, in the same wallet as the bonus wallet of the order payment tests.
		/// </summary>
		internal static JObject Guest(Guid id, string track, string name, decimal balance) => JObject.FromObject(new
		{
			id, name,
			cards = new[] { new { id = Guid.NewGuid(), track, number = track } },
			wallets = new[] { new { id = Guid.NewGuid(), walletId = "d0000000-0000-0000-0000-000000000001", balance } }
		});

		private static JToken GuestOf(JObject data, Guid id) => data["guests"].Single(g => (Guid)g["id"] == id);

		/// <summary>
		/// Reads, edits and rewrites the whole data file; the POS sees the change only through a
		/// later exchange or lookup.
		/// </summary>
		private void EditMain(Action<JObject> edit)
		{
			var data = JObject.Parse(File.ReadAllText(program.MainServerData));
			edit(data);
			File.WriteAllText(program.MainServerData, data.ToString());
		}

		private void Sync() => Assert.Equal(HttpStatusCode.OK, program.Post(Configuration + "forceSynchronize", new { }).Status);

		/// <summary>
		/// Returns null when the reply's userData is not a JSON object, which is how a missing
		/// guest shows up.
		/// </summary>
		private JToken FindGuest(string track) =>
			program.Post("api/v1/guests/tryFindGuest", new { credential = track, searchScope = 2 }).Json["userData"] as JObject;

		private JArray Wallets(string track) =>
			(JArray)program.Post("api/v1/guests/userWallets", new { authData = new { credential = track, searchScope = 2 } }).Json["wallets"];

		/// <summary>
		/// A missing transactions list counts as empty, so a main server that has received nothing
		/// gives an empty list.
		/// </summary>
		private System.Collections.Generic.List<JToken> SentFor(Guid orderId) =>
			(program.MainServer.Received()["transactions"] ?? new JArray()).Where(t => (Guid?)t["orderId"] == orderId).ToList();
	}

	// A program of its own (port 7001 is free once the "program" collection is done): LocalDb database type through a
	// copy of the program's folder with its own Quarimex.Pos.Host.exe.config, started standalone, then connected.
	public class OwnConfigurationTests : IDisposable
	{
		/// <summary>
		/// A root of its own, so the copied binaries, data and log don't mix with the shared
		/// fixture's.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "pos-own-" + Guid.NewGuid().ToString("N"));
		private Process process;
		private MainServerHost main;

		private string Data => Path.Combine(root, "iikoCard5");

		[Fact]
		public void LocalDbStandaloneThenConnected()
		{
			var bin = Path.Combine(ProgramFixture.SourceRoot, "src", "bin", "Debug", "net48");
			Directory.CreateDirectory(Path.Combine(root, "bin"));
			foreach (var file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
			{
				// Keeps each file's path relative to bin, subfolders included.
				var target = Path.Combine(root, "bin", file.Substring(bin.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			var config = Path.Combine(root, "bin", "Quarimex.Pos.Host.exe.config");
			// Only the copy's config changes: database type Sqlite becomes LocalDb, and the SQLite
			// data source becomes a LocalDB connection string.
			File.WriteAllText(config, File.ReadAllText(config).Replace("value=\"Sqlite\"", "value=\"LocalDb\"")
				.Replace("Data Source=|DataDirectory|iikoCard5POS.db", @"Data Source=(localdb)\MSSQLLocalDB;Initial Catalog=iikoCard5POS"));
			var mainData = Path.Combine(root, "main.json");
			File.Copy(Path.Combine(ProgramFixture.SourceRoot, "stubs", "MainServer", "example-data.json"), mainData);
			// Reserved now so the standalone settings can already name the port the main server
			// will use later.
			var port = ProgramFixture.FreePort();

			// standalone: settings stored, no main server, tokens not checked, organization from the Standalone* settings
			Start(true);
			// Even in standalone mode, updateSettings must succeed, though nothing listens on the
			// port yet.
			Assert.Equal("Standalone", Call(HttpMethod.Get, "api/v1/posConfiguration/ping").Json.Value<string>("state"));
			Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Post, "api/v1/posConfiguration/updateSettings",
				new { login = "pos", password = "pos-password", mainServerHost = "localhost", bizPortToSync = port }).Status);
			Assert.Equal("The POS works in standalone mode: there is no main server.", Call(HttpMethod.Get, "api/v1/sync").Json.Value<string>("message"));
			Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Post, "api/v2/guests/tryFindGuest", new { credential = "1234567890", searchScope = 2 }).Status);
			// The comma in 0,01 comes from the ru_RU locale that Start gives the process.
			Assert.Contains("Standalone organization settings created: USD, minimum denomination 0,01", Log());

			// the LocalDb stand-in: backup file, restart, grantAccess answers what its SQL gives
			Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Post, "api/v1/posConfiguration/backupLocalDbInstance", ProgramFixture.Form("login=pos&password=pos-password")).Status);
			// Exactly one backup file must appear in the data folder's Backup folder.
			Assert.Single(Directory.GetFiles(Path.Combine(Data, "Backup"), "iikoCard5POS_Final_*.db"));
			Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Post, "api/v1/posConfiguration/restartLocalDbInstance", ProgramFixture.Form("login=pos&password=pos-password")).Status);
			Assert.Contains("LocalDB instance 'MSSQLLocalDB' restarted.", Log());
			var grant = Call(HttpMethod.Post, "api/v1/posConfiguration/grantAccess", ProgramFixture.Form("login=pos&password=pos-password&userName=u")).Json;
			Assert.False(grant.Value<bool>("success"));
			Assert.Contains("CREATE LOGIN [u] FROM WINDOWS", grant.Value<string>("message"));
			// Stopped before the connected start, which needs port 7001 free again.
			Stop();

			// connected: time, start-up commands and version report, monitoring events, sync
			main = new MainServerHost(port, mainData);
			main.Start();
			Start(false);
			Until(() => Log().Contains("Time synchronized with the server"));
			// The monitoring job, which Start's config runs every second, must report the
			// OfflineStart event.
			Until(() => main.Received()["monitoring"]?.SelectMany(m => m["events"]).Any(e => (string)e["type"] == "OfflineStart") == true);
			Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Post, "api/v1/posConfiguration/forceSynchronize", new { }).Status);

			// a main server that doesn't answer: a failed exchange, the POS goes on
			main.Dispose();
			Assert.Contains("does not answer", Call(HttpMethod.Post, "api/v1/posConfiguration/forceSynchronize", new { }).Json.Value<string>("message"));
			Assert.Equal("Ok", Call(HttpMethod.Get, "api/v1/posConfiguration/ping").Json.Value<string>("state"));
			Assert.Contains("Synchronization with the main server failed", Log());

			// commands through the commands job: clean the database, then restart (the process ends, the program comes back)
			var data = JObject.Parse(File.ReadAllText(mainData));
			// Restart comes after CleanDatabase, so the database is rebuilt before the process
			// ends.
			data["commands"] = JArray.Parse("[{id:'95000000-0000-0000-0000-000000000001',type:'CleanDatabase'},{id:'95000000-0000-0000-0000-000000000002',type:'Restart'}]");
			File.WriteAllText(mainData, data.ToString());
			// A new host over the edited file; the commands job, scheduled every second, picks
			// both commands up.
			main = new MainServerHost(port, mainData);
			main.Start();
			Assert.True(process.WaitForExit(60000), "no restart");
			// Every answer received by then must be a success, three in all.
			Assert.Equal(new[] { true, true, true }, main.Received()["commandAnswers"].Select(a => a.Value<bool>("success")));
			Assert.Contains("Recreating database", Log());
			// Three "host ready" lines come from the standalone start, the connected start and the
			// restart, since all three write to the same data folder's log.
			Until(() => Regex.Matches(Log(), "host ready").Count == 3 && Call(HttpMethod.Get, "api/v1/posConfiguration/ping").Status == HttpStatusCode.OK);
			// The restarted process is not the one held in process, so it is found by the process
			// id in the log.
			Assert.True(ProgramFixture.StopCameBack(Log()), "the program that came back did not stop");
		}

		public void Dispose()
		{
			// Stop does nothing for a process that already ended; main is null when the test
			// failed before creating it.
			Stop();
			main?.Dispose();
			try
			{
				Directory.Delete(root, true);
			}
			catch (IOException)
			{
			}
		}

		private void Start(bool standalone)
		{
			Directory.CreateDirectory(Data);
			// Rewritten on each start; unlike in the shared fixture, the commands job runs every
			// second here, and StandaloneMode gets True or False from bool formatting.
			File.WriteAllText(Path.Combine(Data, "iikoCard5POS.config"), $"<configuration><overridableAppSettings><add key=\"StandaloneMode\" value=\"{standalone}\" />" +
				"<add key=\"StandaloneCurrencyIsoName\" value=\"USD\" /><add key=\"synchronizeJob.schedule\" value=\"\" />" +
				"<add key=\"getServerCommandsJob.schedule\" value=\"0/1 * * * * ?\" /><add key=\"monitoringJob.schedule\" value=\"0/1 * * * * ?\" />" +
				"</overridableAppSettings></configuration>");
			Environment.SetEnvironmentVariable("LC_ALL", "ru_RU.UTF-8"); // decimal comma: the settings' "0.01" must still read
			process = ProgramFixture.Run(Path.Combine(root, "bin", "Quarimex.Pos.Host.exe"), root);
			// Cleared right after the start so the test process returns to its own locale, while
			// the child keeps the value it inherited.
			Environment.SetEnvironmentVariable("LC_ALL", null);
			// Ready once ping answers while this process is still alive.
			Until(() => !process.HasExited && Call(HttpMethod.Get, "api/v1/posConfiguration/ping").Status == HttpStatusCode.OK);
		}

		private void Stop() => ProgramFixture.Stop(process);

		private string Log() => ProgramFixture.ReadLog(Data);

		private static void Until(Func<bool> condition)
		{
			// Checks up to 600 times with 100 ms sleeps, about 60 s, before failing with "timed
			// out".
			for (var i = 0; !condition(); i++)
			{
				Assert.True(i < 600, "timed out");
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Plain calls with no access token.
		/// </summary>
		private static Reply Call(HttpMethod method, string path, object body = null) => ProgramFixture.Send(method, path, body);

	}
}
