/*
 * Holds static, process-wide state for tracking processes: an in-memory list of ProcessItem
 * entries, stores for the whitelist and the user notification log, and fixed lists of file
 * extensions and process names used to filter what gets tracked. TrackProcess is the entry path:
 * it skips an item already in memory or already in the whitelist store, otherwise adds it to
 * memory and to the store and then writes a timestamped Notification copy to the user log through
 * UpdateProcessLogEntry. HasScannableExtension combines the executable extension list,
 * IsExcludedExtension and the PE header check in IsPortableExecutable to decide whether a file is
 * worth scanning.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using FenvoTro;

static class ProcessTracker
{
    public static string CurrentUserName = Environment.UserName;

    public static bool IsActive = false;

    //  System Drive
    public static string SystemDriveRoot = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar).ToLower();

    //  Convenience System Paths
    public static string SysNativeFolderName = @"SYSNATIVE";
    public static string SysWow64FolderName = @"SysWOW64";
    public static string System32FolderName = @"System32";
    public static string WindowsFolderName = @"Windows";
    public static string ProgramFilesFolderName = @"Program Files";
    public static string ProgramFilesX86FolderName = @"Program Files (x86)";

    //  Whitelist app file that is stored on disk
    public static string WhitelistPath = Paths.Settings;
    /// <summary>
    /// Static initializers run in textual order, so WhitelistPath must stay declared above this
    /// line or the store would be built with a null path.
    /// </summary>
    public static WhitelistStorage WhitelistStore = new WhitelistStorage(WhitelistPath);

    //  Notification Log Entry Data file that is stored on disk
    public static string UserLogPath = Paths.UserLog;
    /// <summary>
    /// Depends on UserLogPath being declared above it, for the same initialization-order reason as
    /// WhitelistStore.
    /// </summary>
    public static UserLogStorage UserLogStore = new UserLogStorage(UserLogPath);

    // Notification Log Entries
    private static List<ProcessItem> _pList = new List<ProcessItem>();

    //  Current Working Directory
    public static string CurrentDirectoryPath = Environment.CurrentDirectory;

    //  Current User Temp Directory
    public static string TempDirectoryPath = Environment.GetEnvironmentVariable(@"TEMP");

    //  Current User Local AppData Directory
    public static string LocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    //  If ImagePath contains %SystemRoot%
    public static string[] TrustedFolders = new string[]
    {
        @"%SystemRoot%",
        CurrentDirectoryPath,
        TempDirectoryPath,
        LocalAppDataPath
    };

    //  Ignore these file extensions by default
    private static string[] ignoreFileExtensions = new string[]
    {
        ".png",
        ".ttf",
        ".jpeg",
        ".jpg",
        ".zip",
        ".rar",
        ".bak",
        ".log",
        ".txt",
        ".dmp",
        ".mp3",
        ".tmp",
        ".cache",
        ".lnk"
    };

    //  Ignore these file extension by default if it has a valid code signing certificate
    private static string[] ignoreFileExtensionsWithPublisher = new string[]
    {
        ".sys",
        ".dll",
        ".ocx",
        ".drv"
    };

    /// <summary>
    /// Extensions treated as executable code; .dll and .ocx also appear in
    /// ignoreFileExtensionsWithPublisher, so HasScannableExtension accepts those two only after a
    /// PE header check.
    /// </summary>
    private static string[] executableFileTypes = new string[]
    {
        ".exe",
        ".scr",
        ".acm",
        ".ax",
        ".cpl",
        ".dll",
        ".mui",
        ".ocx",
        ".tsp",
        ".com",
        ".mod"
    };

    //  Process names ignored by default
    private static string[] whitelistedProcessNameArray = new string[]
    {
        "backgroundTaskHost.exe",
        "LockApp.exe",
        "csrss.exe",
        "WmiPrvSE.exe",
        "conhost.exe",
        "smartscreen.exe",
        "ChsIME.exe",
        "microsoftsecurityapp.exe",
        "SearchUI.exe",
        "wmpnetwk.exe",
        "mmc.exe",
        "taskhostw.exe",
        "regsvr32.exe",
        "DllHost.exe",
        "WidgetInstaller.exe",
        "WidgetService.exe",
        "CrashSenderwxWidgets.exe",
        "error-reporting.exe",
        "mDNSResponder.exe",
        "VSSVC.exe",
        "NgenWorker.exe",
        "taskhost.exe",
        "IoctlSvc.exe",
        "sppsvc.exe",
        "mscorsvw.exe",
        "spoolsv.exe",
        "telnet.exe",
        "FileUploader.exe",
        "bpv7plcefnfeaa.tmp.node01.exe",
        "msdtc.exe",
        "Sysmon.exe",
        "VMwareResolutionSet.exe",
        "BrasaVik.exe",
        "FenvoTro.exe",
        "svchost.exe",
        "services.exe",
        "SearchIndexer.exe",
        "taskmgr.exe",
        "vmtoolsd.exe",
        "vmware-tray.exe",
        "vmtoolsd.exe",
        "vmacthlp.exe",
        "WmiPrvSE.exe",
        "ShellExperienceHost.exe",
        "StartMenuExperienceHost.exe",
        "UsoClient.exe",
        "STOPzilla.exe",
        "ocautoupds.exe",
        "WerFault.exe",
        "dwm.exe",
        "CloudMe.exe",
        "explorer.exe",
        "ctfmon.exe",
        "ProcessHacker.exe",
        "HPTouchpointAnalyticsService.exe",
        "jhi_service.exe",
        "vprot.exe",
        "MsBuild.exe",
        "taskkill.exe",
        "WmiApSrv.exe",
        "devenv.exe",
        "WUDFHost.exe",
        "ManagementAgentHost.exe",
        "dllhost.exe",
        "amazon-ssm-agent.exe",
        "ssm-agent-worker.exe",
        "Idle.exe",
        "System.exe",
        "Registry.exe",
        "mstsc.exe",
        "WINWORD.exe",
        "EXCEL.exe",
        "POWERPNT.exe",
        "TeamViewer.exe",
        "TeamViewer_Desktop.exe",
        "TeamViewer_Service.exe"
    };



    //  Add item to the the Process collection list
    public static void TrackProcess(ProcessItem pi)
    {
        try
        {
            //  Check if it already contains such a process
            foreach (ProcessItem pl in GetProcesses().ToList())
            {
                // Equality comes from ProcessItem.Equals; ToList copies the read-only view first,
                // so the loop runs over a snapshot rather than over _pList itself.
                if (pi.Equals(pl))
                    return;
            }

            //  Check if it already exists on disk
            if (WhitelistStore.DoesProcessExists(pi))
                return;

            //  Add process item
            _pList.Add(pi);

            //  Add it to the disk
            WhitelistStore.AddProcess(pi);

            //  Add it to the user notification log
            UpdateProcessLogEntry
            (
                new ProcessItem
                (
                    DateTime.Now,
                    CurrentUserName,
                    "Notification",
                    pi.FileType,
                    pi.ProcessID,
                    pi.ProcessName,
                    pi.ProcessPath,
                    pi.ProcessHash,
                    pi.ProcessPublisher,
                    pi.CommandLine,
                    pi.FileSize,
                    pi.ParentProcessID,
                    pi.ParentProcessName,
                    pi.ParentProcessPath,
                    pi.UserManuallyAllowed,
                    pi.UserFalsePositive,
                    pi.ScanResult,
                    pi.VoodooAiComposite,
                    pi.WhitelistCloudResult,
                    pi.FirewallStatus,
                    pi.ApplicationName,
                    pi.WebApp,
                    pi.UserWebApp,
                    pi.VulnerableApp,
                    pi.UserVulnerableApp
                )
            );

            // Reached only for items that were actually added, never for duplicates skipped above.
            DeveloperLog.LogInfo("Added Process Log Entry -- PiProcessName: " + pi.ProcessName + " -- PiProcessPath: " + pi.ProcessPath + " -- PiProcessHash: " + pi.ProcessHash);
        }
        catch (Exception ee)
        {
            // Any exception is logged and swallowed; steps already done, such as the add to
            // _pList, are not rolled back.
            DeveloperLog.LogError("AddProcessItem() Exception: " + ee.Message + " StackTrace: " + ee.StackTrace);
        }
    }

    //  Get Process Collection List in ProcessItems collection
    #region public static ReadOnlyCollection<ProcessItem> GetProcesses()
    public static ReadOnlyCollection<ProcessItem> GetProcesses()
    {
        // Returns a wrapper over _pList rather than a copy, so later TrackProcess or
        // ReplaceProcesses calls show through it; callers that iterate while the list may change
        // should copy it first, as TrackProcess does.
        return _pList.AsReadOnly();
    }
    #endregion

    //  Replace the Process Collection List with the given ProcessItems
    public static void ReplaceProcesses(IList<ProcessItem> pItemList)
    {
        // Clearing comes first, so a null argument leaves the list empty, because AddRange then
        // throws ArgumentNullException.
        _pList.Clear();
        _pList.AddRange(pItemList);
    }

    //  Check if file extension is ignored by default
    #region public static bool IsExcludedExtension(string fileExtension)
    public static bool IsExcludedExtension(string fileExtension)
    {
        // Checks only the extensions that need a publisher (.sys, .dll, .ocx, .drv), not
        // ignoreFileExtensions; the argument must include the leading dot, since ".dll" matches
        // and "dll" does not.
        foreach (string str in ignoreFileExtensionsWithPublisher)
        {
            if (fileExtension.ToLower().Equals(str))
                return true;
        }
        return false;
    }
    #endregion

    //  Return true if the file has an executable extension; extensions that need a publisher must also have a valid PE header
    #region public static bool HasScannableExtension(string processPath)
    public static bool HasScannableExtension(string processPath)
    {
        // GetExtension returns the last extension with its dot, or an empty string when there is
        // none, so a path without an extension never matches.
        string fileExtension = Path.GetExtension(processPath);
        foreach (string str in executableFileTypes)
        {
            if (fileExtension.ToLower().Equals(str))
            {
                // Example: "a.exe" is accepted without opening the file, while "a.dll" is in the
                // publisher list and is accepted only if its header names an i386 or AMD64
                // machine; ".sys" and ".drv" never reach here because they are not in
                // executableFileTypes.
                if (!IsExcludedExtension(fileExtension) || IsPortableExecutable(processPath))
                {
                    return true;
                }
            }
        }
        return false;
    }
    #endregion

    //  Return true if has PE header
    #region public static bool IsPortableExecutable(string filePath)
    public static bool IsPortableExecutable(string filePath)
    {
        // These are the PE COFF Machine field values for x86 and x64 images; any other machine
        // type returns false.
        UInt16 I386Machine = 0x14c;
        UInt16 Amd64Machine = 0x8664;

        // A missing file returns false; exceptions raised while opening the stream happen outside
        // the try below and reach the caller.
        if (File.Exists(filePath))
        {
            // FileShare.ReadWrite allows opening files that other processes hold open for reading
            // or writing.
            using (FileStream fsSource = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                try
                {
                    // Read the start of the source file into a byte array.
                    byte[] bytes = new byte[4096];
                    // A file shorter than 4096 bytes leaves the rest of the buffer zero-filled.
                    fsSource.Read(bytes, 0, 4096);

                    // The DOS header stores the PE header offset at 0x3C, and the Machine field
                    // follows the four-byte PE signature, hence +4; an offset that puts the field
                    // outside the 4096-byte buffer makes BitConverter throw, which the catch turns
                    // into false.
                    UInt16 machine = BitConverter.ToUInt16(bytes, BitConverter.ToInt32(bytes, 0x3C) + 4);
                    if (machine == I386Machine || machine == Amd64Machine)
                        return true;
                    return false;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }
        return false;
    }
    #endregion

    //  Check if the path ends with an ignored suffix
    #region public static bool HasBlockedSuffix(string processPath)
    public static bool HasBlockedSuffix(string processPath)
    {
        // Matches on the ending of the whole path, case-insensitively, so both "C:\Logs\APP.LOG"
        // and "x.tar.bak" count.
        foreach (string str in ignoreFileExtensions)
        {
            if (processPath.EndsWith(str, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
    #endregion

    //  Check if Process name is ignored by default
    #region public static bool IsWhitelistedProcessName(string processName)
    public static bool IsWhitelistedProcessName(string processName)
    {
        // Whole-name, case-insensitive match, so the argument must include ".exe" to match any
        // entry; a null name throws.
        foreach (string whitelistedProcessName in whitelistedProcessNameArray)
        {
            if (processName.Equals(whitelistedProcessName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
    #endregion

    //  Add to User Notification Log process log entry list
    #region private static void UpdateProcessLogEntry(ProcessItem pi)
    private static void UpdateProcessLogEntry(ProcessItem pi)
    {
        // A failed write is only logged; TrackProcess gets no signal and keeps the item it already
        // added.
        if (UserLogStore.AddUserLog(pi))
        {
            return;
        }
        else
        {
            DeveloperLog.LogError("Failed to update User User Log file");
            return;
        }
    }
    #endregion
}
