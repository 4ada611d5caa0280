/*
 * The library's own jobs through Api: version, settings, the HTTP listener and its /notification
 * and /status paths, unsubscribing, and teardown.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;


namespace NotificationLib.Tests
{
public class ApiTests
{
	[Fact]
	public void GetVersionInfoGivesTheDllFileVersion()
	{
		using (var t = new TestApi()) {
			var version = t.Api.GetVersionInfo();
			Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", version);
			Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(Api).Assembly.Location).FileVersion, version);
		}
	}

	/// <summary>
	/// GetVersionInfo is checked in two ways: it must have the shape of four dot-separated numbers,
	/// and it must equal the FileVersion read from the DLL on disk.
	/// </summary>
	[Fact]
	public void SetConfigValueIsKeptInTheFileAndNullIsRefused()
	{
		// The Worker reads this key as an int. The value "17" is written once and then read back
		// three ways: through the same Api, through a second Api that opens the file again, and as
		// raw text in NotificationLib.dll.config.
		const string name = "NotificationLib.Processing.Async.Retry.Sleep";
		using (var t = new TestApi()) {
			t.Set(name, "17");
			Assert.Equal("17", t.Api.GetConfigValue(name));
			using (var other = new TestApi()) {
				Assert.Equal("17", other.Api.GetConfigValue(name));
			}
			Assert.Contains("\"17\"", File.ReadAllText(typeof(Api).Assembly.Location + ".config"));
			// A null value and a null name must each be refused with false rather than an
			// exception. The stored "17" must survive both attempts.
			Assert.False(t.Api.SetConfigValue(name, null));
			Assert.False(t.Api.SetConfigValue(null, "1"));
			Assert.Equal("17", t.Api.GetConfigValue(name));
		}
	}

	[Fact]
	public void UnparsableListenPortFallsBackToTheDefault()
	{
		using (var t = new TestApi()) {
			// "not-a-port" fails int.TryParse, so the Worker uses the default port. The test
			// expects that default to be 8082, so this test needs 8082 free on the machine.
			t.Set("NotificationLib.HttpServer.ListenPort", "not-a-port");
			Assert.True(t.Api.StartHttpListener());
			Assert.True(TestApi.WaitFor(() => TestApi.PortAnswers(8082)));
			t.Api.StopHttpListener();
		}
	}

	[Fact]
	public void StartAndStopHttpListener()
	{
		using (var t = new TestApi()) {
			// The status strings are exactly "stopped" and "running". Status reads "stopped" as
			// soon as StopHttpListener returns, but the port is released later, so PortClosed is
			// polled rather than checked once.
			Assert.Equal("stopped", t.Api.GetHttpListenerStatus());
			t.StartListener();
			Assert.Equal("running", t.Api.GetHttpListenerStatus());
			Assert.True(t.Api.StopHttpListener());
			Assert.Equal("stopped", t.Api.GetHttpListenerStatus());
			Assert.True(TestApi.WaitFor(() => TestApi.PortClosed(t.Port)), "the port stayed open");
		}
	}

	[Fact]
	public void NotificationIsHandedToTheSubscriber()
	{
		using (var t = new TestApi()) {
			var inbox = new Inbox();
			Assert.NotNull(t.Api.SubscribeDelegate("App", inbox.Handle));
			t.StartListener();

			// With getid=1, the reply carries the assigned id as "OK (id=N)". With test=1, the
			// reply is a plain "OK" and nothing is delivered. Any other path gets 404.
			Assert.Matches(@"^OK \(id=\d+\)$", TestApi.Text(t.Post("/notification?getid=1", "hello")));
			Assert.Equal("hello", inbox.Next());

			Assert.Equal("OK", TestApi.Text(t.Post("/notification?test=1", "not delivered")));
			Assert.True(inbox.StaysEmpty());

			Assert.Equal(HttpStatusCode.NotFound, t.Get("/elsewhere").StatusCode);
		}
	}

	[Fact]
	public void StatusListsSubscriptionsAndCounters()
	{
		using (var t = new TestApi()) {
			var id = t.Api.SubscribeDelegate("StatusApp", new Inbox().Handle);
			t.StartListener();

			// The probe connection from StartListener sends no HTTP request, so this /status call
			// is the first request processed. It is already counted in its own reply.
			var overHttp = TestApi.Json(TestApi.Text(t.Get("/status")));
			Assert.Equal(1, overHttp["RequestsProcessed"]);
			Assert.Equal("running", overHttp["HttpListenerStatus"]);

			var status = TestApi.Json(t.Api.GetStatusJson());
			Assert.Equal(t.Api.GetVersionInfo(), status["Version"]);
			// JavaScriptSerializer turns JSON arrays into ArrayList and JSON objects into
			// dictionaries, hence these casts.
			var subscription = (IDictionary)((ArrayList)status["Subscriptions"])[0];
			Assert.Equal(id, subscription["SubscriptionId"]);
			Assert.Equal("StatusApp", subscription["AppName"]);
		}
	}

	[Fact]
	public void UnsubscribeStopsDelivery()
	{
		using (var t = new TestApi()) {
			var gone = new Inbox();
			var kept = new Inbox();
			var id = t.Api.SubscribeDelegate("Gone", gone.Handle);
			t.Api.SubscribeDelegate("Kept", kept.Handle);
			t.StartListener();

			Assert.True(t.Api.Unsubscribe(id));
			// Unsubscribing an id that is already gone returns false. Only the remaining
			// subscription receives the next notification.
			Assert.False(t.Api.Unsubscribe(id));
			t.Post("/notification", "after unsubscribe");
			Assert.Equal("after unsubscribe", kept.Next());
			Assert.True(gone.StaysEmpty());

			Assert.True(t.Api.UnsubscribeAll());
			// After UnsubscribeAll, the status JSON still has a Subscriptions array, but it is
			// empty.
			Assert.Empty((ArrayList)TestApi.Json(t.Api.GetStatusJson())["Subscriptions"]);
		}
	}

	[Fact]
	public void SubscribeWhileUnsubscribingLosesNoSubscription()
	{
		using (var t = new TestApi()) {
			var handler = new Inbox();
			var old = new List<string>();
			// This creates 1000 subscriptions up front. The main thread then removes them while a
			// second thread adds 1000 more, so exactly 1000 must remain if no add was lost and no
			// removal missed under concurrent changes.
			for (var i = 0; i < 1000; i++) {
				old.Add(t.Api.SubscribeDelegate("Old", handler.Handle));
			}
			var subscriber = new Thread(() => {
				for (var i = 0; i < 1000; i++) {
					t.Api.SubscribeDelegate("New", handler.Handle);
				}
			});
			subscriber.Start();
			foreach (var id in old) {
				Assert.True(t.Api.Unsubscribe(id));
			}
			subscriber.Join();
			Assert.Equal(1000, ((ArrayList)TestApi.Json(t.Api.GetStatusJson())["Subscriptions"]).Count);
		}
	}

	[Fact]
	public void DisposeStopsTheListener()
	{
		using (var t = new TestApi()) {
			t.StartListener();
			// Dispose runs twice here, once directly and again from TestApi.Dispose, so a second
			// Dispose must not throw. The settings restore in TestApi.Dispose also runs after
			// Api.Dispose.
			t.Api.Dispose();
			Assert.True(TestApi.WaitFor(() => TestApi.PortClosed(t.Port)), "the port stayed open");
		}
	}
}

}
