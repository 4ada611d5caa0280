/*
 * Subscription holds one subscriber's registration, and SubscriptionFactory builds its two kinds.
 * "D" subscriptions receive notifications through a NotificationHandlerDelegate. "E" subscriptions
 * carry a window name, a window handle, an event name and an event id. Both kinds get a fresh GUID
 * string as their id and carry the same optional filters and URLs.
 */
using System;


namespace NotificationLib
{
internal class Subscription
{
	public string SubscriptionId;
	/// <summary>
	/// Set to "D" by NewDelegateSubscription and to "E" by NewEventSubscription.
	/// </summary>
	public string AppType;
	public string AppName;
	public NotificationHandlerDelegate MsgHandler;
	public string AppWindowName;
	public int AppWindowHandle;
	public string EventName;
	public int EventId;
	public string MsgAppFilter;
	public string MsgTypeFilter;
	public string MsgContentFilter;
	public string RemoteServerUrl;
	public string CallbackUrl;
}

internal class SubscriptionFactory
{
	public Subscription NewDelegateSubscription(
		string appName,
		NotificationHandlerDelegate msgHandler,
		string msgAppFilter = "",
		string msgTypeFilter = "",
		string msgContentFilter = "",
		string remoteServerUrl = "",
		string callbackUrl = ""
		)
	{
		// Any exception is turned into a null return, so callers must treat null as failure rather
		// than expect a throw.
		try {
			return new Subscription {
				SubscriptionId = Guid.NewGuid().ToString(),
				AppType = "D",
				AppName = appName,
				MsgHandler = msgHandler,
				MsgAppFilter = msgAppFilter,
				MsgTypeFilter = msgTypeFilter,
				MsgContentFilter = msgContentFilter,
				RemoteServerUrl = remoteServerUrl,
				CallbackUrl = callbackUrl,
			};
		}
		catch {
			return null;
		}
	}

	public Subscription NewEventSubscription(
		string appName,
		string appWindowName,
		int appWindowHandle,
		string appEventName,
		int appEventId,
		string msgAppFilter = "",
		string msgTypeFilter = "",
		string msgContentFilter = "",
		string remoteServerUrl = "",
		string callbackUrl = ""
		)
	{
		try {
			// Only the window and event fields are set here; MsgHandler stays null for this kind.
			return new Subscription {
				SubscriptionId = Guid.NewGuid().ToString(),
				AppType = "E",
				AppName = appName,
				AppWindowName = appWindowName,
				AppWindowHandle = appWindowHandle,
				EventName = appEventName,
				EventId = appEventId,
				MsgAppFilter = msgAppFilter,
				MsgTypeFilter = msgTypeFilter,
				MsgContentFilter = msgContentFilter,
				RemoteServerUrl = remoteServerUrl,
				CallbackUrl = callbackUrl,
			};
		}
		catch {
			return null;
		}
	}

}

}
