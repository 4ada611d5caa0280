/*
 * The callback that a "D" subscriber hands to SubscribeDelegate. The Worker calls it with the
 * notification's data and, for a notification that came in over HTTP, the request that carried it
 * (null otherwise); returning false marks the delivery as failed.
 */
using System.Net;


namespace NotificationLib
{

public delegate bool NotificationHandlerDelegate(string data, HttpListenerRequest request);

}
