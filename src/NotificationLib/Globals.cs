/*
 * Lazily computes and caches facts about the running assembly and its environment: the file
 * version and version string, the display description, the user profile folder, the COM GUID, the
 * assembly name and the path of the assembly's own config file. Each member fills its private
 * field on first use and returns the cached value after that. Description builds on
 * ProgVersionString, which in turn reads ProgFileVersionInfo.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;


namespace NotificationLib
{
internal static class Globals
{
	private static FileVersionInfo _progFileVersionInfo;
	private static string _progVersionString;
	private static string _description;
	private static string _userProfilePath;
	private static string _progAssemblyGuid;
	private static string _progAssemblyName;
	private static string _assemblyConfigFile;

	public static FileVersionInfo ProgFileVersionInfo
	{
		get
		{
			if (_progFileVersionInfo == null) {
				_progFileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
			}
			return _progFileVersionInfo;
		}
	}

	public static string ProgVersionString
	{
		get
		{
			if (_progVersionString == null) {
				// Joins the four file version parts with dots, for example 1.2.0.15. The value
				// comes from the file version resource, not from the assembly version.
				_progVersionString = string.Format("{0}.{1}.{2}.{3}", ProgFileVersionInfo.FileMajorPart, ProgFileVersionInfo.FileMinorPart, ProgFileVersionInfo.FileBuildPart, ProgFileVersionInfo.FilePrivatePart);
			}
			return _progVersionString;
		}
	}

	public static string Description
	{
		get
		{
			if (_description == null) {
				_description = string.Format("{0} {1}", Consts.DisplayName, ProgVersionString);
			}
			return _description;
		}
	}

	public static string UserProfilePath()
	{
		if (_userProfilePath == null) {
			_userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		}
		return _userProfilePath;
	}

	public static string ProgAssemblyGuid
	{
		get
		{
			if (_progAssemblyGuid == null) {
				// Reads the Guid attribute declared on the assembly itself, not on any type.
				var attr = Assembly.GetExecutingAssembly().GetCustomAttribute<GuidAttribute>();
				_progAssemblyGuid = attr.Value;
			}
			return _progAssemblyGuid;
		}
	}

	public static string ProgAssemblyName
	{
		get
		{
			if (_progAssemblyName == null) {
				_progAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
			}
			return _progAssemblyName;
		}
    }


    public static string AssemblyConfigFile
	{
		get
		{
			if (_assemblyConfigFile == null) {
				// The config file sits beside the DLL with .config appended to the DLL's full file
				// name, so NotificationLib.dll becomes NotificationLib.dll.config. This is the
				// library's own file, not the host executable's.
				string assemblyFilename = Assembly.GetExecutingAssembly().Location;
				_assemblyConfigFile = string.Format("{0}.config", assemblyFilename);
			}
			return _assemblyConfigFile;
		}
	}

}

}
