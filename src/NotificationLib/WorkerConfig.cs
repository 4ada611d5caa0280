/*
 * Reads and writes the Worker's settings: the appSettings of the library's own config file,
 * Globals.AssemblyConfigFile (NotificationLib.dll.config beside the DLL). The file is opened anew
 * on every call, so a value that SetConfigValue stores is seen by the next getter at once. Each
 * getter reads its Consts.CONFIG_NAME_ key and falls back to the matching Consts default where the
 * key is missing, empty or does not parse.
 */
using System.Configuration;


namespace NotificationLib
{
internal class WorkerConfig
{
	public string GetHttpServerListenAddress()
	{
		return GetString(Consts.CONFIG_NAME_NotificationLib_HttpServer_ListenAddress, Consts.HTTPSERVERLISTENADDRESS_DEFAULT);
	}

	public int GetHttpServerListenPort()
	{
		return GetInt(Consts.CONFIG_NAME_NotificationLib_HttpServer_ListenPort, Consts.HTTPSERVERLISTENPORT_DEFAULT);
	}

	public bool GetProcessRawData()
	{
		return GetBool(Consts.CONFIG_NAME_NotificationLib_Processing_ProcessRawData, Consts.PROCESSING_ProcessRawData_DEFAULT);
	}

	public bool GetRejectUnknownSubscriptionIds()
	{
		return GetBool(Consts.CONFIG_NAME_NotificationLib_Processing_RejectUnknownSubscriptionIds, Consts.PROCESSING_RejectUnknownSubscriptionIds_DEFAULT);
	}

	public bool GetProcessingAsync()
	{
		return GetBool(Consts.CONFIG_NAME_NotificationLib_Processing_Async, Consts.PROCESSINGASYNC_DEFAULT);
	}

	public string GetAsyncQueueDirectory()
	{
		return GetString(Consts.CONFIG_NAME_NotificationLib_Processing_Queue, Consts.PROCESSINGASYNCQUEUE_DEFAULT);
	}

	public string GetAsyncQueueSearchPatternFileName()
	{
		return GetString(Consts.CONFIG_NAME_NotificationLib_Processing_Queue_SearchPattern_FileName, Consts.PROCESSINGASYNCQUEUESEARCHPATTERNFILENAME_DEFAULT);
	}

	public string GetAsyncQueueSearchPatternFileExt()
	{
		return GetString(Consts.CONFIG_NAME_NotificationLib_Processing_Queue_SearchPattern_FileExt, Consts.PROCESSINGASYNCQUEUESEARCHPATTERNFILEEXT_DEFAULT);
	}

	public int GetAsyncRetryLimit()
	{
		return GetInt(Consts.CONFIG_NAME_NotificationLib_Processing_Async_Retry_Limit, Consts.PROCESSINGASYNCRETRYLIMIT_DEFAULT);
	}

	public int GetAsyncRetrySleep()
	{
		return GetInt(Consts.CONFIG_NAME_NotificationLib_Processing_Async_Retry_Sleep, Consts.PROCESSINGASYNCRETRYSLEEP_DEFAULT);
	}

	public int GetAsyncSwitchToFileWatcherModeThreshold()
	{
		return GetInt(Consts.CONFIG_NAME_NotificationLib_Processing_Async_SwitchToFileWatcherMode_Threshold, Consts.PROCESSINGSWITCHTOFILEWATCHERMODETHRESHOLD_DEFAULT);
	}

	/// <summary>
	/// The stored value, or "" where the key is not in the file.
	/// </summary>
	public string GetConfigValue(string name)
	{
		var setting = OpenConfiguration().AppSettings.Settings[name];
		return setting == null ? "" : setting.Value;
	}

	/// <summary>
	/// Stores the value, adding the key when it is new, and saves the file; false on failure.
	/// </summary>
	public bool SetConfigValue(string name, string value)
	{
		try {
			var config = OpenConfiguration();
			var settings = config.AppSettings.Settings;
			if (settings[name] == null) {
				settings.Add(name, value);
			}
			else {
				settings[name].Value = value;
			}
			config.Save(ConfigurationSaveMode.Modified);
			return true;
		}
		catch {
			return false;
		}
	}

	private Configuration OpenConfiguration()
	{
		var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = Globals.AssemblyConfigFile };
		return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
	}

	private string GetString(string name, string defaultValue)
	{
		var value = GetConfigValue(name);
		return string.IsNullOrEmpty(value) ? defaultValue : value;
	}

	private int GetInt(string name, int defaultValue)
	{
		int value;
		return int.TryParse(GetConfigValue(name), out value) ? value : defaultValue;
	}

	private bool GetBool(string name, bool defaultValue)
	{
		bool value;
		return bool.TryParse(GetConfigValue(name), out value) ? value : defaultValue;
	}

}

}
