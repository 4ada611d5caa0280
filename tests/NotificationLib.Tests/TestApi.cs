/*
 * Test helpers. TestApi wraps one Api as its caller would: settings are changed through
 * SetConfigValue and put back on Dispose (the tests share NotificationLib.dll.config), the
 * listener runs on a free port of 127.0.0.1, and requests go to it over real HTTP. Inbox is a
 * delegate subscriber that keeps what it is handed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]


namespace NotificationLib.Tests
{
internal sealed class TestApi : IDisposable
{
	public readonly Api Api = new Api();
	public int Port;
	public string Queue;
	private readonly Stack<KeyValuePair<string, string>> _saved = new Stack<KeyValuePair<string, string>>();
	private static readonly HttpClient Http = new HttpClient();

	public void Set(string name, string value)
	{
		_saved.Push(new KeyValuePair<string, string>(name, Api.GetConfigValue(name)));
		Assert.True(Api.SetConfigValue(name, value));
	}

	public void StartListener()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		Set("NotificationLib.HttpServer.ListenPort", Port.ToString());
		Assert.True(Api.StartHttpListener());
		Assert.True(WaitFor(() => PortAnswers(Port)), "the listener did not answer");
	}

	/// <summary>
	/// Points the queue at a fresh temporary folder; set before anything reads it, since the Worker
	/// keeps the queue folder it first reads.
	/// </summary>
	public void UseTempQueue()
	{
		Queue = Path.Combine(Path.GetTempPath(), "NotificationLib.Tests." + Guid.NewGuid().ToString("N"));
		Set("NotificationLib.Processing.Queue", Queue);
	}

	public string[] QueueFiles(string folder)
	{
		var path = Path.Combine(Queue, folder);
		return Directory.Exists(path) ? Directory.GetFiles(path) : new string[0];
	}

	public HttpResponseMessage Post(string pathAndQuery, string body)
	{
		return Http.PostAsync($"http://127.0.0.1:{Port}{pathAndQuery}", new StringContent(body, Encoding.UTF8, "text/plain")).Result;
	}

	public HttpResponseMessage Get(string pathAndQuery)
	{
		return Http.GetAsync($"http://127.0.0.1:{Port}{pathAndQuery}").Result;
	}

	public static string Text(HttpResponseMessage response)
	{
		return response.Content.ReadAsStringAsync().Result;
	}

	public static Dictionary<string, object> Json(string json)
	{
		return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
	}

	/// <summary>
	/// Connects and waits until the server has taken the connection and closed it, so that no
	/// accept is still pending when a test stops the listener: Mono's HttpListener crashes the
	/// process on an accept that completes after it closed.
	/// </summary>
	public static bool PortAnswers(int port)
	{
		try {
			using (var client = new TcpClient()) {
				client.Connect(IPAddress.Loopback, port);
				client.Client.Shutdown(SocketShutdown.Send);
				client.ReceiveTimeout = 5000;
				client.GetStream().Read(new byte[1], 0, 1);
				return true;
			}
		}
		catch (SocketException) {
			return false;
		}
	}

	/// <summary>
	/// True once nothing listens on the port; it binds rather than connects, for the reason above.
	/// </summary>
	public static bool PortClosed(int port)
	{
		var probe = new TcpListener(IPAddress.Any, port);
		probe.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		try {
			probe.Start();
			probe.Stop();
			return true;
		}
		catch (SocketException) {
			return false;
		}
	}

	public static bool WaitFor(Func<bool> condition, int timeoutMs = 15000)
	{
		for (var waited = 0; !condition(); waited += 100) {
			if (waited >= timeoutMs) {
				return false;
			}
			Thread.Sleep(100);
		}
		return true;
	}

	public void Dispose()
	{
		while (_saved.Count > 0) {
			var setting = _saved.Pop();
			Api.SetConfigValue(setting.Key, setting.Value);
		}
		Api.Dispose();
		if (Queue != null && Directory.Exists(Queue)) {
			Directory.Delete(Queue, true);
		}
	}
}

internal sealed class Inbox
{
	private readonly BlockingCollection<string> _received = new BlockingCollection<string>();

	public bool Handle(string data, HttpListenerRequest request)
	{
		_received.Add(data);
		return true;
	}

	/// <summary>
	/// The next notification handed to this subscriber, or null when none comes within 15 s.
	/// </summary>
	public string Next()
	{
		string data;
		return _received.TryTake(out data, 15000) ? data : null;
	}

	/// <summary>
	/// True when nothing arrives within half a second (deliveries run on threads of their own).
	/// </summary>
	public bool StaysEmpty()
	{
		Thread.Sleep(500);
		return _received.Count == 0;
	}
}

}
