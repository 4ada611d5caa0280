/*
 * Sending through Api: NotifySubscriber to one subscription, Broadcast through the subscriptions'
 * filters, and the status of a window-event subscription.
 */
using System.Collections;
using Xunit;


namespace NotificationLib.Tests
{
public class SubscriberTests
{
	[Fact]
	public void NotifySubscriberReachesOnlyTheNamedSubscription()
	{
		using (var t = new TestApi()) {
			var named = new Inbox();
			var other = new Inbox();
			var id = t.Api.SubscribeDelegate("Named", named.Handle);
			t.Api.SubscribeDelegate("Other", other.Handle);

			// The arguments are subscription id, sender app, message type, content and address.
			// The notification must reach only the named subscription.
			Assert.True(t.Api.NotifySubscriber(id, "Sender", "Info", "for named", "127.0.0.1"));
			Assert.Equal("for named", named.Next());
			Assert.True(other.StaysEmpty());

			// An unknown id returns false instead of throwing.
			Assert.False(t.Api.NotifySubscriber("no-such-id", "Sender", "Info", "lost", "127.0.0.1"));
		}
	}

	[Fact]
	public void BroadcastReachesTheSubscriptionsWhoseFiltersAccept()
	{
		using (var t = new TestApi()) {
			var unfiltered = new Inbox();
			var typeMatches = new Inbox();
			var appMatches = new Inbox();
			var typeDiffers = new Inbox();
			var contentMissing = new Inbox();
			t.Api.SubscribeDelegate("Unfiltered", unfiltered.Handle);
			// Filters compare without regard to case: "alert" accepts type "Alert", and "SENDER"
			// accepts app "Sender".
			t.Api.SubscribeDelegate("TypeMatches", typeMatches.Handle, msgTypeFilter: "alert");
			t.Api.SubscribeDelegate("AppMatches", appMatches.Handle, msgAppFilter: "SENDER");
			// The type filter "Info" rejects type "Alert", and the content filter "urgent" rejects
			// "disk full" because that text does not contain the word. A subscription with no
			// filter accepts everything.
			t.Api.SubscribeDelegate("TypeDiffers", typeDiffers.Handle, msgTypeFilter: "Info");
			t.Api.SubscribeDelegate("ContentMissing", contentMissing.Handle, msgContentFilter: "urgent");

			// Broadcast still returns true even though two subscriptions were filtered out.
			Assert.True(t.Api.Broadcast("Sender", "Alert", "disk full", "127.0.0.1"));
			Assert.Equal("disk full", unfiltered.Next());
			Assert.Equal("disk full", typeMatches.Next());
			Assert.Equal("disk full", appMatches.Next());
			Assert.True(typeDiffers.StaysEmpty());
			Assert.True(contentMissing.StaysEmpty());
		}
	}

	[Fact]
	public void SubscribeEventIsListedWithItsWindowAndFilters()
	{
		using (var t = new TestApi()) {
			// The arguments are app name, window name, window handle, event name, message code,
			// then the app, type and content filters, an empty string, and a callback URL. Every
			// value except the empty string is checked below.
			var id = t.Api.SubscribeEvent("EventApp", "MainWindow", 4711, "WM_NOTIFY", 1024, "Sender", "Alert", "disk", "", "http://callback.invalid/");
			Assert.NotNull(id);

			var subscription = (IDictionary)((ArrayList)TestApi.Json(t.Api.GetStatusJson())["Subscriptions"])[0];
			Assert.Equal(id, subscription["SubscriptionId"]);
			// A window-event subscription reports AppType "E", whereas delegate subscriptions are
			// "D".
			Assert.Equal("E", subscription["AppType"]);
			Assert.Equal("EventApp", subscription["AppName"]);
			Assert.Equal("MainWindow", subscription["AppWindowName"]);
			// JavaScriptSerializer returns whole JSON numbers as int, so comparing them with int
			// literals works.
			Assert.Equal(4711, subscription["AppWindowHandle"]);
			Assert.Equal("WM_NOTIFY", subscription["AppWindowEventName"]);
			Assert.Equal(1024, subscription["AppWindowMessageCode"]);
			Assert.Equal("Sender", subscription["MsgAppFilter"]);
			Assert.Equal("Alert", subscription["MsgTypeFilter"]);
			Assert.Equal("disk", subscription["MsgContentFilter"]);
			Assert.Equal("http://callback.invalid/", subscription["CallbackUrl"]);
		}
	}
}

}
