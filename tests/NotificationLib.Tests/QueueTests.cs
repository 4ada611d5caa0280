/*
 * Queued processing (NotificationLib.Processing.Async) through Api and HTTP, with the queue in a
 * temporary folder, and object mode (ProcessRawData "false"), where the body is a JSON
 * NotificationInfo.
 */
using System.Collections;
using System.IO;
using System.Net;
using Xunit;


namespace NotificationLib.Tests
{
public class QueueTests
{
	/// <summary>
	/// The queue is pointed at a temporary folder before anything reads it, because the Worker
	/// keeps the first folder it reads. Each test turns Async on itself, after the listener is
	/// running.
	/// </summary>
	private static TestApi StartQueued(Inbox inbox)
	{
		var t = new TestApi();
		t.UseTempQueue();
		t.Api.SubscribeDelegate("Queued", inbox.Handle);
		t.StartListener();
		return t;
	}

	/// <summary>
	/// QueueInfo is keyed by capitalized folder names such as "Success", while the files on disk
	/// sit in lowercase folders such as "success".
	/// </summary>
	private static int QueueCount(TestApi t, string folder)
	{
		var queueInfo = (IDictionary)TestApi.Json(t.Api.GetStatusJson())["QueueInfo"];
		return (int)((IDictionary)queueInfo[folder])["FileCount"];
	}

	[Fact]
	public void QueuedNotificationEndsInSuccessAndIsDelivered()
	{
		var inbox = new Inbox();
		using (var t = StartQueued(inbox)) {
			t.Set("NotificationLib.Processing.Async", "true");
			// Changing the Async setting through SetConfigValue alone is enough for the file
			// watcher to report "running".
			Assert.Equal("running", t.Api.GetFileWatcherStatus());

			// In queued mode, "OK" comes back once the body is in the queue. Delivery and the move
			// from input to success follow later, hence the polling.
			Assert.Equal("OK", TestApi.Text(t.Post("/notification", "queued")));
			Assert.Equal("queued", inbox.Next());
			Assert.True(TestApi.WaitFor(() => t.QueueFiles("success").Length == 1));
			Assert.Equal(1, QueueCount(t, "Success"));
			Assert.Empty(t.QueueFiles("input"));
		}
	}

	[Fact]
	public void QueueThatCannotBeWrittenAnswersAnError()
	{
		var inbox = new Inbox();
		using (var t = StartQueued(inbox)) {
			Directory.CreateDirectory(t.Queue);
			// A plain file named "input" stands where the folder belongs, so writing to the queue
			// fails. The reply must be 500, and the following /status request shows the listener
			// still serves.
			File.WriteAllText(Path.Combine(t.Queue, "input"), "a file where the folder belongs");
			t.Set("NotificationLib.Processing.Async", "true");

			Assert.Equal(HttpStatusCode.InternalServerError, t.Post("/notification", "not queued").StatusCode);
			Assert.Equal(HttpStatusCode.OK, t.Get("/status").StatusCode);
		}
	}

	[Fact]
	public void FailingNotificationEndsInFailureAfterTheRetries()
	{
		var inbox = new Inbox();
		using (var t = StartQueued(inbox)) {
			// In object mode, "not json" fails on every attempt. A limit of 2 with no sleep keeps
			// the retries quick before the file lands in failure, and StatusInfo then warns with
			// the file count.
			t.Set("NotificationLib.Processing.ProcessRawData", "false");
			t.Set("NotificationLib.Processing.Async.Retry.Limit", "2");
			t.Set("NotificationLib.Processing.Async.Retry.Sleep", "0");
			t.Set("NotificationLib.Processing.Async", "true");

			Assert.Equal("OK", TestApi.Text(t.Post("/notification", "not json")));
			Assert.True(TestApi.WaitFor(() => t.QueueFiles("failure").Length == 1));
			Assert.Equal("WARNING: Failure queue contains 1 file", TestApi.Json(t.Api.GetStatusJson())["StatusInfo"]);
			Assert.True(inbox.StaysEmpty());
		}
	}

	[Fact]
	public void NotificationAfterIdlingIsProcessed()
	{
		var inbox = new Inbox();
		using (var t = StartQueued(inbox)) {
			// The threshold is lowered to 1 and the queue is left idle for four seconds before
			// posting. The notification must still be delivered and end in success.
			t.Set("NotificationLib.Processing.Async.SwitchToFileWatcherMode.Threshold", "1");
			t.Set("NotificationLib.Processing.Async", "true");
			System.Threading.Thread.Sleep(4000);

			t.Post("/notification", "after idling");
			Assert.Equal("after idling", inbox.Next());
			Assert.True(TestApi.WaitFor(() => t.QueueFiles("success").Length == 1));
		}
	}

	[Fact]
	public void FileWatcherStopsAndStartsAgain()
	{
		var inbox = new Inbox();
		using (var t = StartQueued(inbox)) {
			t.Set("NotificationLib.Processing.Async", "true");
			// While the watcher is stopped, the posted file waits in input undelivered. Restarting
			// the watcher must then pick up that waiting file, not only files that arrive later.
			Assert.True(t.Api.StopFileWatcher());
			Assert.Equal("stopped", t.Api.GetFileWatcherStatus());

			t.Post("/notification", "waits");
			Assert.True(TestApi.WaitFor(() => t.QueueFiles("input").Length == 1));
			Assert.True(inbox.StaysEmpty());
			Assert.Single(t.QueueFiles("input"));

			Assert.True(t.Api.StartFileWatcher());
			Assert.Equal("running", t.Api.GetFileWatcherStatus());
			Assert.Equal("waits", inbox.Next());
			Assert.True(TestApi.WaitFor(() => t.QueueFiles("success").Length == 1));
		}
	}

	[Fact]
	public void ObjectModeDeliversBySubscriptionId()
	{
		using (var t = new TestApi()) {
			var first = new Inbox();
			var second = new Inbox();
			var firstId = t.Api.SubscribeDelegate("First", first.Handle);
			t.Api.SubscribeDelegate("Second", second.Handle);
			// These settings are stored before the listener starts. A body naming a SubscriptionId
			// reaches only that subscriber, and the subscriber is handed the posted JSON text
			// unchanged.
			t.Set("NotificationLib.Processing.ProcessRawData", "false");
			t.Set("NotificationLib.Processing.RejectUnknownSubscriptionIds", "true");
			t.StartListener();

			var addressed = "{\"SubscriptionId\":\"" + firstId + "\",\"Text\":\"for first\"}";
			Assert.Equal("OK", TestApi.Text(t.Post("/notification", addressed)));
			Assert.Equal(addressed, first.Next());
			Assert.True(second.StaysEmpty());

			// With RejectUnknownSubscriptionIds true, a body without a SubscriptionId reaches no
			// one. With it false, the same kind of body reaches every subscriber.
			t.Post("/notification", "{\"Text\":\"for nobody\"}");
			Assert.True(first.StaysEmpty());
			Assert.True(second.StaysEmpty());

			t.Set("NotificationLib.Processing.RejectUnknownSubscriptionIds", "false");
			t.Post("/notification", "{\"Text\":\"for all\"}");
			Assert.Equal("{\"Text\":\"for all\"}", first.Next());
			Assert.Equal("{\"Text\":\"for all\"}", second.Next());
		}
	}
}

}
