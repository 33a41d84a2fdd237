using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using FenvoTro;

/// <summary>
/// Keeps track of the allowed processes
/// </summary>
static class ProcessTracker
{
	#region Readonly Containers
	/// <summary>
	/// This member is the master private list of the tracked process items.
	/// </summary>
	static List<ProcessItem> ProcessList = new List<ProcessItem>();
	#endregion

	#region Process List
	#region Globals
	public static string CurrentUserName = Environment.UserName;
	public static bool IsPaused = false;

	public static string SystemDrivePrefix = Path.GetPathRoot(Environment.SystemDirectory).ToLower() + StringResolver.ih("", 3);
	public static string PathSuffix = StringResolver.ih("", 3);
	public static string FirstExcludedMarker = StringResolver.ih("", 2);
	public static string SecondExcludedMarker = StringResolver.ih("", 2);
	public static string FirstLabel = StringResolver.ih("", 7);
	public static string SecondLabel = StringResolver.ih("", 7);
	public static string ThirdLabel = StringResolver.ih("", 5);

	//Database Path
	public static string WhitelistFilePath = AppPaths.GetLogFolder();
	public static WhitelistStorage Whitelist = new WhitelistStorage(WhitelistFilePath);

	//Database Path
	public static string UserLogFilePath = AppPaths.GetSettingsFolder();
	public static UserLogStorage UserLog = new UserLogStorage(UserLogFilePath);
	#endregion

	#region Singular Arrays
	//Environment variables
	public static string EnvironmentPathOne = Environment.GetEnvironmentVariable(StringResolver.ih("", 1));
	public static string EnvironmentPathTwo = Environment.GetEnvironmentVariable(StringResolver.ih("", 0));
	public static string LocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

	//Environment path string
	public static string[] ProtectedDirectories = new string[] { StringResolver.ih("", 1), EnvironmentPathOne, EnvironmentPathTwo, LocalAppDataPath };
	#endregion

	#region Protected Directories
	//Excluded names
	static string[] PROTECTED_PATH_LIST = new string[] { StringResolver.ih("", 0), StringResolver.ih("", 5), StringResolver.ih("", 3), StringResolver.ih("", 5) };
	#endregion

	#region Scannable File Type Signatures
	//Executable file extensions
	static string[] EXECUTABLES_SIGNATURES = new string[]
	{
		StringResolver.ih("", 6),
		StringResolver.ih("", 1),
		StringResolver.ih("", 0),
		StringResolver.ih("", 4),
		StringResolver.ih("", 4),
		StringResolver.ih("", 2),
		StringResolver.ih("", 5),
		StringResolver.ih("", 8),
		StringResolver.ih("", 5),
		StringResolver.ih("", 8),
		StringResolver.ih("", 5),
		StringResolver.ih("", 8),
		StringResolver.ih("", 1),
	};

	//Blocked path suffixes
	static string[] TEXT_EXECUTABLE_SIGNATURES = new string[]
	{
		StringResolver.ih("", 0),
		StringResolver.ih("", 1),
		StringResolver.ih("", 7),
		StringResolver.ih("", 0),
		StringResolver.ih("", 3),
		StringResolver.ih("", 6),
		StringResolver.ih("", 6),
		StringResolver.ih("", 7),
		StringResolver.ih("", 1),
		StringResolver.ih("", 0),
		StringResolver.ih("", 0),
		StringResolver.ih("", 7),
		StringResolver.ih("", 7),
		StringResolver.ih("", 1),
		StringResolver.ih("", 0),
		StringResolver.ih("", 5),
		StringResolver.ih("", 7),
		StringResolver.ih("", 5),
		StringResolver.ih("", 4),
		StringResolver.ih("", 3),
	};

	//Known process names
	static string[] WIFI_TYPE_DEVICES = new string[]
	{
		StringResolver.ih("", 5),
		StringResolver.ih("", 1),
		StringResolver.ih("", 3),
		StringResolver.ih("", 8),
		StringResolver.ih("", 5),
		StringResolver.ih("", 0),
		StringResolver.ih("", 3),
		StringResolver.ih("", 3),
		StringResolver.ih("", 3),
		StringResolver.ih("", 7),
		StringResolver.ih("", 2),
		StringResolver.ih("", 5),
		StringResolver.ih("", 8),
		StringResolver.ih("", 6),
		StringResolver.ih("", 4),
		StringResolver.ih("", 0),
		StringResolver.ih("", 1),
		StringResolver.ih("", 0),
		StringResolver.ih("", 5),
		StringResolver.ih("", 7),
		StringResolver.ih("", 5),
		StringResolver.ih("", 6),
		StringResolver.ih("", 5),
		StringResolver.ih("", 0),
		StringResolver.ih("", 8),
		StringResolver.ih("", 5),
		StringResolver.ih("", 5),
		StringResolver.ih("", 1),
		StringResolver.ih("", 4),
		StringResolver.ih("", 2),
		StringResolver.ih("", 6),
	};
	#endregion
	#endregion

	#region Readonly Container Methods and Logic

	#region Getter
	/// <summary>
	/// Gets a read only view of the tracked processes.
	/// </summary>
	public static ReadOnlyCollection<ProcessItem> GetProcesses()
	{
		return ProcessList.AsReadOnly();
	}
	#endregion

	#region Setter
	/// <summary>
	/// Replaces the tracked processes with the given process items.
	/// </summary>
	public static void SetProcesses(IList<ProcessItem> processItem)
	{
		//Clear the list
		ProcessList.Clear();

		//Fill the list
		ProcessList.AddRange(processItem);
	}

	/// <summary>
	/// Adds a process to the tracked processes and to the whitelist database,
	/// unless it is already tracked or whitelisted, and records it in the user log.
	/// </summary>
	public static void AddProcess(ProcessItem processItem)
	{
		try
		{
			//Loop through the collection
			foreach (var hi in GetProcesses().ToList())
			{
				//If the process item is already tracked
				if (processItem.Equals(hi))
				{
					//Then exit the code since nothing to add because this entity already exists
					return;
				}
			}

			//Check if the process path exists in the whitelist database;
			//If it does, stop processing because we found the process item already exists in the database;
			if (Whitelist.DoesProcessExists(processItem))
			{
				return;
			}

			//Otherwise add the process item to the tracked processes
			ProcessList.Add(processItem);

			//Then add the process to the whitelist database;
			Whitelist.AddProcess(processItem);

			//Then add the process to the user log
			LogWhitelistProcessCommunication(new ProcessItem(DateTime.Now, CurrentUserName, StringResolver.ih("", 7), processItem.FileType, processItem.ProcessID, processItem.ProcessName,
			processItem.ProcessPath, processItem.ProcessHash, processItem.ProcessPublisher, processItem.CommandLine,
			processItem.FileSize, processItem.ParentProcessID, processItem.ParentProcessName, processItem.ParentProcessPath,
			processItem.UserManuallyAllowed, processItem.UserFalsePositive, processItem.ScanResult, processItem.VoodooAiComposite,
			processItem.WhitelistCloudResult, processItem.FirewallStatus, processItem.ApplicationName, processItem.WebApp, processItem.UserWebApp,
			processItem.VulnerableApp, processItem.UserVulnerableApp));

			//Add this to the log
			DeveloperLog.LogInfo(StringResolver.ih("", 4) + processItem.ProcessName + StringResolver.ih("", 0) +
			processItem.ProcessPath + StringResolver.ih("", 0) + processItem.ProcessHash);
		}
		catch (Exception x)
		{
			DeveloperLog.LogError(StringResolver.ih("", 5) + x.Message + StringResolver.ih("", 6) + x.StackTrace);
		}
	}
	#endregion

	#region Database Methods
	static void LogWhitelistProcessCommunication(ProcessItem processItem)
	{
		if (!UserLog.AddUserLog(processItem))
		{
			//Cannot add
			DeveloperLog.LogError(StringResolver.ih("", 8));
		}
	}
	#endregion
	#endregion

	#region Miscellaneous Logic
	#region Protected Process Paths
	/// <summary>
	/// Returns true if the name is in the excluded list
	/// </summary>
	public static bool IsExcludedName(string processPath)
	{
		foreach (var procPath in PROTECTED_PATH_LIST)
		{
			//If the lower cased name equals an excluded name
			if (processPath.ToLower().Equals(procPath))
			{
				return true;
			}
		}

		//Otherwise its false
		return false;
	}
	#endregion

	#region Executable Types
	/// <summary>
	/// Returns true if the process path is a known executable file;
	/// Otherwise false
	/// </summary>
	public static bool IsExecutableFile(string processPath)
	{
		//Goes through every file type and checks the path for an executable file type
		foreach (var ext in EXECUTABLES_SIGNATURES)
		{
			string extension = Path.GetExtension(processPath);

			//Checks if the extension is an executable extension
			if (extension.ToLower().Equals(ext))
			{
				//An excluded extension only counts when the file is a portable executable
				if (IsExcludedName(extension) && !IsPortableExecutable(processPath))
				{
					//Return false
					return false;
				}
				return true;
			}
		}
		return false;
	}
	#endregion

	#region File Validators

	/// <summary>
	/// Checks whether the file is a 32 or 64 bit portable executable
	/// </summary>
	public static bool IsPortableExecutable(string processPath)
	{
		bool result = false;

		//if the file exists
		if (File.Exists(processPath))
		{
			using (FileStream fsSource = new FileStream(processPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				try
				{
					//Read the image's bytes for anaylsis
					byte[] bytes = new byte[4096];
					fsSource.Read(bytes, 0, 4096);

					//Read the machine type of the PE header: 332 (0x014c) for 32 bit or 34404 (0x8664) for 64 bit.
					ushort sig = BitConverter.ToUInt16(bytes, BitConverter.ToInt32(bytes, 60) + 4);

					//If the file does not contain the correct hex bits then this is not a portable executable file;
					if (sig == 332 || sig == 34404)
					{
						return true;
					}
				}
				catch (Exception)
				{
					//Its not an executable then
					return false;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Returns true if the path ends with a blocked suffix
	/// </summary>
	public static bool HasBlockedSuffix(string processPath)
	{
		foreach (var suffix in TEXT_EXECUTABLE_SIGNATURES)
		{
			if (processPath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Returns true if the name is a known process name
	/// </summary>
	public static bool IsKnownProcessName(string processPath)
	{
		foreach (var name in WIFI_TYPE_DEVICES)
		{
			if (processPath.Equals(name, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}

		return false;
	}
	#endregion
	#endregion
}
