// Stand-in for the main (cloud) loyalty server that the POS servers synchronize with (not available here): serves what a
// JSON data file holds (example: stubs/MainServer/example-data.json) and keeps what the POS sends in "<data file>.received.json".
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MainServer
{
	public sealed class MainServerHost : IDisposable
	{
		private static readonly string[] NotServed = { "pos", "commands" };

		private readonly HttpListener listener = new HttpListener();
		private readonly string dataFile;
		private readonly string receivedFile;
		private readonly object fileLock = new object();

		public MainServerHost(int port, string dataFile)
		{
			this.dataFile = Path.GetFullPath(dataFile);
			receivedFile = this.dataFile + ".received.json";
			listener.Prefixes.Add($"http://*:{port}/");
		}

		public void Start()
		{
			listener.Start();
			new Thread(Listen) { IsBackground = true, Name = "MainServer" }.Start();
		}

		public void Dispose()
		{
			listener.Close();
		}

		public JObject Received()
		{
			lock (fileLock)
				return File.Exists(receivedFile) ? JObject.Parse(File.ReadAllText(receivedFile)) : new JObject();
		}

		private void Listen()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => Handle(context));
			}
		}

		private void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
			int status = 200;
			JToken answer;
			try
			{
				JObject data;
				lock (fileLock)
					data = JObject.Parse(File.ReadAllText(dataFile));
				if (!IsAuthorized(data, request))
				{
					status = 401;
					answer = new JObject { ["error"] = "Wrong POS login or password" };
				}
				else
				{
					answer = Answer(route, data, request, ref status);
				}
			}
			catch (Exception ex)
			{
				status = 500;
				answer = new JObject { ["error"] = ex.Message };
			}
			Console.WriteLine($"{DateTime.Now:HH:mm:ss} {route} -> {status}");
			var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json; charset=utf-8";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		private JToken Answer(string route, JObject data, HttpListenerRequest request, ref int status)
		{
			switch (route)
			{
				case "GET /api/pos/time":
					return new JObject { ["serverTime"] = DateTime.UtcNow };
				case "GET /api/pos/data":
					var snapshot = new JObject(data.Properties().Where(p => !NotServed.Contains(p.Name)));
					snapshot["serverTime"] = DateTime.UtcNow;
					return snapshot;
				case "GET /api/pos/guest":
					var guest = FindGuest(data, request.QueryString["credential"]);
					if (guest == null)
						status = 404;
					return guest ?? new JObject { ["error"] = "Guest not found" };
				case "GET /api/pos/commands":
					var answered = (Received()["commandAnswers"] ?? new JArray()).Select(a => (string)a["commandId"]).ToList();
					return new JArray((data["commands"] ?? new JArray()).Where(c => !answered.Contains((string)c["id"])));
				case "POST /api/pos/transactions":
					var transactions = (JArray)ReadBody(request);
					Keep("transactions", transactions);
					return new JObject { ["accepted"] = new JArray(transactions.Select(t => t["id"])) };
				case "POST /api/pos/monitoring":
					Keep("monitoring", ReadBody(request));
					return new JObject();
				case "POST /api/pos/commands/answer":
					Keep("commandAnswers", ReadBody(request));
					return new JObject();
				case "POST /api/pos/updateresponse":
					Keep("updateResponses", ReadBody(request));
					return new JObject();
				default:
					status = 404;
					return new JObject { ["error"] = "No route " + route };
			}
		}

		private static bool IsAuthorized(JObject data, HttpListenerRequest request)
		{
			var pos = data["pos"];
			if (pos == null)
				return true;
			var header = request.Headers["Authorization"];
			if (header == null || !header.StartsWith("Basic "))
				return false;
			var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
			return pair == (string)pos["login"] + ":" + (string)pos["password"];
		}

		private static JToken FindGuest(JObject data, string credential)
		{
			if (string.IsNullOrWhiteSpace(credential))
				return null;
			credential = credential.Trim();
			var digits = Digits(credential);
			return (data["guests"] ?? new JArray()).FirstOrDefault(g =>
				(string)g["id"] == credential
				|| string.Equals((string)g["email"], credential, StringComparison.OrdinalIgnoreCase)
				|| digits.Length > 0 && Digits((string)g["phone"]) == digits
				|| (g["cards"] ?? new JArray()).Any(c => (string)c["track"] == credential || (string)c["number"] == credential));
		}

		private static string Digits(string value)
		{
			return new string((value ?? "").Where(char.IsDigit).ToArray());
		}

		private static JToken ReadBody(HttpListenerRequest request)
		{
			using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
				return JToken.Parse(reader.ReadToEnd());
		}

		private void Keep(string section, JToken items)
		{
			lock (fileLock)
			{
				var received = Received();
				var list = (JArray)(received[section] ?? (received[section] = new JArray()));
				foreach (var item in items is JArray array ? array.ToList() : new[] { items }.ToList())
				{
					item["receivedAt"] = DateTime.UtcNow;
					list.Add(item);
				}
				File.WriteAllText(receivedFile, received.ToString(Formatting.Indented));
			}
		}
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			var port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("MAIN_SERVER_PORT") ?? "9900";
			var dataFile = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("MAIN_SERVER_DATA") ?? "example-data.json";
			if (!int.TryParse(port, out var portNumber) || !File.Exists(dataFile))
			{
				Console.Error.WriteLine("usage: mono MainServer.exe <port> <data.json>");
				return 2;
			}
			using (var server = new MainServerHost(portNumber, dataFile))
			{
				var stop = new ManualResetEventSlim();
				Console.CancelKeyPress += (_, e) =>
				{
					e.Cancel = true;
					stop.Set();
				};
				server.Start();
				Console.WriteLine($"Main server stand-in listening on port {portNumber}, data {Path.GetFullPath(dataFile)}");
				stop.Wait();
			}
			return 0;
		}
	}
}
