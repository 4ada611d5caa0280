/*
 * Defines data carriers. NotificationInfo is a serializable record of one notification; its six
 * string fields are written and read under fixed names through ISerializable. StatusResponse,
 * SubscriptionStatus, AsyncQueueInfo and AsyncDirectoryInfo are plain classes with public fields
 * that together describe the library's status. NotificationInfo getters never return null: a
 * missing value becomes "" the first time it is read and stays stored that way.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace NotificationLib
{

[Serializable()]
class NotificationInfo : ISerializable
{
	private string _subscriptionId;
	private string _notificationId;
	private string _notificationTime;
	private string _appName;
	private string _title;
	private string _text;

	public NotificationInfo()
	{
	}

	/// <summary>
	/// Deserialization constructor that the formatter calls with the values stored by
	/// GetObjectData. The names must match GetObjectData exactly. If a lookup throws, the remaining
	/// fields stay null, and the getters later turn them into "".
	/// </summary>
	public NotificationInfo(SerializationInfo info, StreamingContext context)
	{
		try {
			_subscriptionId = (string)info.GetValue("SubscriptionId", typeof(string));
			_notificationId = (string)info.GetValue("NotificationId", typeof(string));
			_notificationTime = (string)info.GetValue("NotificationTime", typeof(string));
			_appName = (string)info.GetValue("AppName", typeof(string));
			_title = (string)info.GetValue("Title", typeof(string));
			_text = (string)info.GetValue("Text", typeof(string));
		}
		catch {
			// deliberately swallow / ignore error
		}
	}

	/// <summary>
	/// Explicit implementation, so this is reachable only through the ISerializable interface. It
	/// stores the six raw fields, which may be null, under the same names the constructor reads.
	/// </summary>
	void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
	{
		try {
			info.AddValue("SubscriptionId", _subscriptionId, typeof(string));
			info.AddValue("NotificationId", _notificationId, typeof(string));
			info.AddValue("NotificationTime", _notificationTime, typeof(string));
			info.AddValue("AppName", _appName, typeof(string));
			info.AddValue("Title", _title, typeof(string));
			info.AddValue("Text", _text, typeof(string));
		}
		catch {
			// deliberately swallow / ignore error
		}
	}

	public string SubscriptionId
	{
		get
		{
			// Replaces null with "" and stores it, so every later read returns the same empty
			// string.
			if (_subscriptionId == null) {
				_subscriptionId = "";
			}
			return _subscriptionId;
		}
		set { _subscriptionId = value; }
	}

	public string NotificationId
	{
		get
		{
			if (_notificationId == null) {
				_notificationId = "";
			}
			return _notificationId;
		}
		set { _notificationId = value; }
	}

	public string NotificationTime
	{
		get
		{
			if (_notificationTime == null) {
				_notificationTime = "";
			}
			return _notificationTime;
		}
		set { _notificationTime = value; }
	}

	public string AppName
	{
		get
		{
			if (_appName == null) {
				_appName = "";
			}
			return _appName;
		}
		set { _appName = value; }
	}

	public string Title
	{
		get
		{
			if (_title == null) {
				_title = "";
			}
			return _title;
		}
		set { _title = value; }
	}

	public string Text
	{
		get
		{
			if (_text == null) {
				_text = "";
			}
			return _text;
		}
		set { _text = value; }
	}

}


internal class StatusResponse
{
	public string Version;
	public string StartDateTime;
	public int RequestsProcessed;
	public string HttpListenerStatus;
	public string FileWatcherStatus;
	public string StatusInfo;
	/// <summary>
	/// Nested objects, so the status report carries counts for each queue folder under one
	/// QueueInfo entry.
	/// </summary>
	public AsyncQueueInfo QueueInfo;
	public List<SubscriptionStatus> Subscriptions;
}

internal class SubscriptionStatus
{
	public string SubscriptionId;
	public string AppType;
	public string AppName;
	public string AppWindowName;
	public int AppWindowHandle;
	public string AppWindowEventName;
	public int AppWindowMessageCode;
	public string MsgAppFilter;
	public string MsgTypeFilter;
	public string MsgContentFilter;
	public string CallbackUrl;
}

internal class AsyncDirectoryInfo
{
	/// <summary>
	/// Name and Path are internal while the counters are public; a serializer that reads only
	/// public members, such as JavaScriptSerializer, would emit just FileCount and FileSizeTotal.
	/// </summary>
	internal string Name;
	internal string Path;
	public int FileCount;
	/// <summary>
	/// A long, because a sum of file sizes can exceed the int range.
	/// </summary>
	public long FileSizeTotal;
}

internal class AsyncQueueInfo
{
	public AsyncDirectoryInfo Input;
	public AsyncDirectoryInfo Processing;
	public AsyncDirectoryInfo Success;
	public AsyncDirectoryInfo Failure;
}

}
