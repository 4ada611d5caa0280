/*
 * Holds the library's fixed values: its display name, log markers, defaults for the HTTP listener
 * and for queue processing, and the configuration key names that can override those defaults.
 * Every member is a compile-time constant except the default queue path, which is computed at run
 * time from the user profile through Globals.
 */
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Script.Serialization;


namespace NotificationLib
{
internal static class Consts
{
	public const string DisplayName = "NotificationLib";

	public const string DEBUG_START = "START";
	public const string DEBUG_DONE = "DONE";

	public const string HTTPSERVERLISTENADDRESS_DEFAULT = "+";
	public const int HTTPSERVERLISTENPORT_DEFAULT = 8082;

	/// <summary>
	/// By default, unknown subscription ids are accepted, raw data is processed and processing is
	/// synchronous.
	/// </summary>
	public const bool PROCESSING_RejectUnknownSubscriptionIds_DEFAULT = false;
	public const bool PROCESSING_ProcessRawData_DEFAULT = true;

	public const bool PROCESSINGASYNC_DEFAULT = false;
	public const int PROCESSINGASYNCRETRYLIMIT_DEFAULT = 3;
	/// <summary>
	/// This is static readonly rather than const because it calls Globals.UserProfilePath at run
	/// time. The result is the profile folder with .NotificationLib\que appended.
	/// </summary>
	public static readonly string PROCESSINGASYNCQUEUE_DEFAULT = Path.Combine(Globals.UserProfilePath(), ".NotificationLib\\que");
	public const string PROCESSINGASYNCQUEUESEARCHPATTERNFILENAME_DEFAULT = "*";
	public const string PROCESSINGASYNCQUEUESEARCHPATTERNFILEEXT_DEFAULT = "txt";
	public const int PROCESSINGSWITCHTOFILEWATCHERMODETHRESHOLD_DEFAULT = 3;
	public const int PROCESSINGASYNCRETRYSLEEP_DEFAULT = 60;

	/// <summary>
	/// Each CONFIG_NAME key below names the setting whose fallback is the matching _DEFAULT value
	/// above.
	/// </summary>
	public const string CONFIG_NAME_NotificationLib_HttpServer_ListenAddress						= "NotificationLib.HttpServer.ListenAddress";

	public const string CONFIG_NAME_NotificationLib_HttpServer_ListenPort							= "NotificationLib.HttpServer.ListenPort";

	public const string CONFIG_NAME_NotificationLib_Processing_RejectUnknownSubscriptionIds			= "NotificationLib.Processing.RejectUnknownSubscriptionIds";
	public const string CONFIG_NAME_NotificationLib_Processing_ProcessRawData						= "NotificationLib.Processing.ProcessRawData";

	public const string CONFIG_NAME_NotificationLib_Processing_Queue								= "NotificationLib.Processing.Queue";
	public const string CONFIG_NAME_NotificationLib_Processing_Queue_SearchPattern_FileName			= "NotificationLib.Processing.Queue.SearchPattern.FileName";
	public const string CONFIG_NAME_NotificationLib_Processing_Queue_SearchPattern_FileExt			= "NotificationLib.Processing.Queue.SearchPattern.FileExt";

	public const string CONFIG_NAME_NotificationLib_Processing_Async								= "NotificationLib.Processing.Async";
	public const string CONFIG_NAME_NotificationLib_Processing_Async_Retry_Sleep					= "NotificationLib.Processing.Async.Retry.Sleep";
	public const string CONFIG_NAME_NotificationLib_Processing_Async_Retry_Limit					= "NotificationLib.Processing.Async.Retry.Limit";
	public const string CONFIG_NAME_NotificationLib_Processing_Async_SwitchToFileWatcherMode_Threshold	= "NotificationLib.Processing.Async.SwitchToFileWatcherMode.Threshold";

}

}
