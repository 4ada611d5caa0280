/*
 * The caller's part, as a COM client would play it: creates Api, subscribes a delegate that prints
 * each notification, starts the HTTP listener on the configured port, waits for Enter, prints the
 * status JSON and disposes.
 */
using System;
using NotificationLib;


namespace NotificationLib.Example
{
internal static class Program
{
	private static void Main()
	{
		var api = new Api();
		Console.WriteLine($"NotificationLib {api.GetVersionInfo()}");
		var id = api.SubscribeDelegate("Example", (data, request) => {
			Console.WriteLine($"Notification: {data}");
			return true;
		});
		Console.WriteLine($"Subscription {id}");
		api.StartHttpListener();
		Console.WriteLine($"HTTP listener {api.GetHttpListenerStatus()}; press Enter to stop.");
		Console.ReadLine();
		Console.WriteLine(api.GetStatusJson());
		api.Dispose();
	}
}

}
