/*
 * Provides the one running program that the tests in the "program" collection share. It copies the
 * main server's example data into a temporary root, starts a MainServerHost on a free port over
 * that copy, writes the program's own config and launches it under mono. It then waits for ping,
 * points the program at the main server and synchronizes. Tests reach the program through the
 * static Send, which always talks to port 7001, so only one program can run at a time; test
 * parallelization is off for the assembly. Dispose stops the program and the main server and
 * deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MainServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quarimex.Pos.Tests
{
	// Starts the program as the README does (mono Quarimex.Pos.Host.exe, port 7001) with a data folder of its own,
	// connected to the main server's stand-in (stubs/MainServer) fed with a copy of its example data.
	public sealed class ProgramFixture : IDisposable
	{
		public const string Login = "pos";
		public const string Password = "pos-password";

		/// <summary>
		/// Shared by all calls; its base address fixes the program's port at 7001.
		/// </summary>
		private static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://localhost:7001/"), Timeout = TimeSpan.FromMinutes(2) };
		private readonly Process process;

		public ProgramFixture()
		{
			Root = Path.Combine(Path.GetTempPath(), "pos-tests-" + Guid.NewGuid().ToString("N"));
			DataFolder = Directory.CreateDirectory(Path.Combine(Root, "iikoCard5")).FullName;
			// Synchronization and command jobs get empty schedules, and the tests call
			// forceSynchronize and forceGetCommands themselves; the cron expression 0/1 fires
			// monitoring every second.
			File.WriteAllText(Path.Combine(DataFolder, "iikoCard5POS.config"),
				"<configuration><overridableAppSettings><add key=\"StandaloneMode\" value=\"false\" />" +
				"<add key=\"synchronizeJob.schedule\" value=\"\" /><add key=\"getServerCommandsJob.schedule\" value=\"\" />" +
				"<add key=\"monitoringJob.schedule\" value=\"0/1 * * * * ?\" />" +
				"</overridableAppSettings></configuration>");

			MainServerData = Path.Combine(Root, "main-data.json");
			File.Copy(Path.Combine(SourceRoot, "stubs", "MainServer", "example-data.json"), MainServerData);
			MainServerPort = FreePort();
			MainServer = new MainServerHost(MainServerPort, MainServerData);
			MainServer.Start();

			process = Run(Exe, Root);

			// Polls ping every 100 ms. A refused connection gives status 0 and the polling goes
			// on; the wait fails after about 120 s, or as soon as the process exits, and points to
			// the log.
			for (var i = 0; Call(HttpMethod.Get, "api/v1/posConfiguration/ping").Status != HttpStatusCode.OK; i++)
			{
				if (process.HasExited || i > 1200)
					Assert.Fail("the program did not start; see " + LogText());
				Thread.Sleep(100);
			}
			// Credentials and the main server's address go in only once the program is up; the
			// forced synchronization then loads the example data.
			Assert.Equal(HttpStatusCode.OK, Post("api/v1/posConfiguration/updateSettings",
				new { login = Login, password = Password, mainServerHost = "localhost", bizPortToSync = MainServerPort }).Status);
			Assert.Equal(HttpStatusCode.OK, Post("api/v1/posConfiguration/forceSynchronize", new { }).Status);
		}

		public string Root { get; }
		public string DataFolder { get; }
		public string MainServerData { get; }
		public int MainServerPort { get; }
		public MainServerHost MainServer { get; }

		public static string SourceRoot
		{
			get
			{
				// Walks up from the test binaries to the folder holding Program.sln; if no
				// ancestor has it, GetDirectoryName ends in null and Path.Combine throws.
				var dir = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(dir, "Program.sln")))
					dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
				return dir;
			}
		}

		public static string Exe => Path.Combine(SourceRoot, "src", "bin", "Debug", "net48", "Quarimex.Pos.Host.exe");

		public string LogText() => ReadLog(DataFolder);

		// the program's log in a data folder ("" until it is written); the program keeps it open
		public static string ReadLog(string dataFolder)
		{
			var log = Path.Combine(dataFolder, "Logs", "LoyaltyPos.log");
			if (!File.Exists(log))
				return string.Empty;
			// FileShare.ReadWrite lets the log be read while the program still has it open for
			// writing.
			using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				return new StreamReader(stream).ReadToEnd();
		}

		// starts the program as the README does, with its data under root (XDG_DATA_HOME)
		public static Process Run(string exe, string root)
		{
			// Both outputs are redirected and read asynchronously, so the child never blocks on a
			// full pipe.
			var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			start.EnvironmentVariables["XDG_DATA_HOME"] = root;
			var process = Process.Start(start);
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		// SIGTERM as a user would stop it; killed when it doesn't end in 30 s
		public static void Stop(Process process)
		{
			// Does nothing for a process never started or already ended, so Dispose can call it at
			// any time.
			if (process == null || process.HasExited)
				return;
			Process.Start("kill", "-TERM " + process.Id).WaitForExit();
			if (!process.WaitForExit(30000))
				process.Kill();
		}

		// SIGTERM, by the id that the program's log names, to the process that a restart started; true once it has ended
		public static bool StopCameBack(string log)
		{
			// Takes the last such line, the newest restart; Last throws when the log has none.
			var id = Regex.Matches(log, @"process (\d+) starts the program again").Cast<Match>().Last().Groups[1].Value;
			Process.Start("kill", "-TERM " + id).WaitForExit();
			// Waits up to 30 s for /proc to lose the id, a check that works only on Linux.
			for (var i = 0; i < 300 && Directory.Exists("/proc/" + id); i++)
				Thread.Sleep(100);
			return !Directory.Exists("/proc/" + id);
		}

		public string Token(string login = Login, string password = Password) =>
			Call(HttpMethod.Get, $"api/v1/getAccessToken?userName={login}&password={password}").Json.Value<string>();

		public Reply Post(string path, object body, string token = null) => Call(HttpMethod.Post, path, body, token);

		public Reply Call(HttpMethod method, string path, object body = null, string token = null) => Send(method, path, body, token);

		public static Reply Send(HttpMethod method, string path, object body = null, string token = null)
		{
			var request = new HttpRequestMessage(method, path);
			// HttpContent is sent as is, a string as raw JSON text, and anything else is
			// serialized by Json.NET.
			if (body != null)
				request.Content = body as HttpContent ?? new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
			if (token != null)
				request.Headers.Add("AccessToken", token);
			try
			{
				using (var response = Http.SendAsync(request).Result)
				{
					var text = response.Content.ReadAsStringAsync().Result;
					return new Reply(response.StatusCode, text, response);
				}
			}
			catch (AggregateException)
			{
				// A failed connection surfaces as an AggregateException from .Result and becomes a
				// reply with status 0 and no text.
				return new Reply(0, null, null);
			}
		}

		public static HttpContent Form(string fields) => new StringContent(fields, Encoding.UTF8, "application/x-www-form-urlencoded");

		public void Dispose()
		{
			Stop(process);
			MainServer.Dispose();
			try
			{
				// An IOException leaves the temporary root in place rather than failing the run.
				Directory.Delete(Root, true);
			}
			catch (IOException)
			{
			}
		}

		public static int FreePort()
		{
			// Port 0 lets the system pick a free loopback port, which is released at once so the
			// main server can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}

	public sealed class Reply
	{
		public Reply(HttpStatusCode status, string text, HttpResponseMessage response)
		{
			Status = status;
			Text = text;
			Headers = response?.Headers;
		}

		public HttpStatusCode Status { get; }
		public string Text { get; }
		public System.Net.Http.Headers.HttpResponseHeaders Headers { get; }
		/// <summary>
		/// Parsed anew on every access; null for an empty body.
		/// </summary>
		public JToken Json => string.IsNullOrEmpty(Text) ? null : JToken.Parse(Text);
	}

	/// <summary>
	/// Ties the collection name to one ProgramFixture shared by every class marked with this
	/// collection.
	/// </summary>
	[CollectionDefinition("program")]
	public class ProgramCollection : ICollectionFixture<ProgramFixture>
	{
	}
}
