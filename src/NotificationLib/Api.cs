/*
 * COM-visible facade: each public method forwards directly to a single Worker, which is created
 * lazily on first use, so constructing an Api starts nothing. Dispose(true) tears down the Worker
 * and suppresses finalization. The finalizer calls Dispose(false), which only marks the object
 * disposed and leaves the Worker untouched. Errors during disposal are swallowed, and _disposed is
 * set even when teardown fails, so later Dispose calls do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;


namespace NotificationLib
{

/// <summary>
/// A fixed Guid gives COM clients a stable class id across builds.
/// </summary>
[Guid("BB5B4062-60EE-4D68-A3FF-0026A3CF4FB7")]
[ComVisible(true)]
public class Api : IDisposable
{
	private bool _disposed;
	private Worker _worker;

	protected virtual void Dispose(bool disposing)
	{
		try {
			if (!_disposed) {
				// Cleanup
				if (disposing) {
					// Teardown reports failure by returning false; throwing here routes that into
					// the same catch that ignores every other disposal error.
					if (!Teardown()) {
						throw new Exception("Teardown failed");
					}
				}
			}
		}
		catch {
			// deliberately swallow / ignore error
		}
		finally {
			// Set in finally so the object counts as disposed even if teardown threw.
			_disposed = true;
		}
	}

	public void Dispose()
	{
		try
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		catch {
			// deliberately swallow / ignore error
        }
	}

	private Worker Worker
	{
		get
		{
			// Because Teardown sets _worker to null, a call made through this property after
			// Dispose builds a fresh Worker.
			if (_worker == null) {
				_worker = new Worker();
			}
			return _worker;
		}
		set {
			_worker = value;
        }
	}

	public Api()
	{
		Initialize();
	}

	/// <summary>
	/// Runs only when Dispose was never called, because Dispose suppresses finalization.
	/// </summary>
	~Api()
	{
		try {
			Dispose(false);
		}
		catch {
			// deliberately swallow / ignore error
		}
	}

	public string GetVersionInfo()
	{
		return Worker.GetVersionInfo();
	}

	public string GetConfigValue(string name)
	{
		return Worker.GetConfigValue(name);
	}

	public bool SetConfigValue(string name, string value)
	{
		return Worker.SetConfigValue(name, value);
	}

	public bool StartHttpListener()
	{
		return Worker.StartHttpListener();
	}

	public bool StopHttpListener()
	{
		return Worker.StopHttpListener();
	}

	public string GetHttpListenerStatus()
	{
		return Worker.GetHttpListenerStatus();
	}

	public bool StartFileWatcher()
	{
		return Worker.StartFileWatcher();
	}

	public bool StopFileWatcher()
	{
		return Worker.StopFileWatcher();
	}

	public string GetFileWatcherStatus()
	{
		return Worker.GetFileWatcherStatus();
	}

	public string GetStatusJson()
	{
		return Worker.GetStatusJson();
	}

	public string SubscribeDelegate(
		string appName,
		NotificationHandlerDelegate msgHandler,
		string msgAppFilter = "",
		string msgTypeFilter = "",
		string msgContentFilter = "",
		string remoteServerUrl = "",
		string callbackUrl = ""
		)
	{
		return Worker.SubscribeDelegate(appName, msgHandler, msgAppFilter, msgTypeFilter, msgContentFilter, remoteServerUrl, callbackUrl);
	}

	public string SubscribeEvent(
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
		return Worker.SubscribeEvent(appName, appWindowName, appWindowHandle, appEventName, appEventId, msgAppFilter, msgTypeFilter, msgContentFilter, remoteServerUrl, callbackUrl);
	}

	public bool NotifySubscriber(string subscriptionId, string appName, string msgType, string msgData, string sourceIp)
	{
		return Worker.NotifySubscriber(subscriptionId, appName, msgType, msgData, sourceIp);
	}

	public bool Broadcast(string appName, string msgType, string msgData, string sourceIp)
	{
		return Worker.Broadcast(appName, msgType, msgData, sourceIp);
	}

	public bool Unsubscribe(string subscriptionId)
	{
		return Worker.Unsubscribe(subscriptionId);
	}

	public bool UnsubscribeAll()
	{
		return Worker.UnsubscribeAll();
	}

	private bool Initialize()
	{
		return true;
	}

	private bool Teardown()
	{
		try {
			// The null check means an Api whose Worker was never touched disposes without creating
			// one.
			if (_worker != null) {
				_worker.Dispose();
				_worker = null;
			}
			return true;
		}
		catch {
			return false;
		}
	}

}

}
