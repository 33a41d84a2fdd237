/*
 * Holds one data-contract record of a process event: who ran what, its path, hash, publisher,
 * command line, parent, and several integer verdict and setting fields. The constructor turns
 * every null string into an empty one and lower-cases names, paths, the hash and the command line.
 * Paths are stored as WinPath and the command line as WinCmd, so they also pass through those
 * types' normalization. Dispose only sets a flag.
 */
using System;
using System.Runtime.Serialization;

namespace FenvoTro
{
    [DataContract]
    public class ProcessItem : IDisposable
    {
        /// <summary>
        /// TimeStamp, User, ProcessID, ParentProcessID, ScanResult and ApplicationName have private
        /// setters and are set only by the constructor; the other properties can also be changed
        /// from this assembly or from subclasses.
        /// </summary>
        [DataMember]
        public DateTime TimeStamp { get; private set; }
        [DataMember]
        public string User { get; private set; }
        [DataMember]
        public string Action { get; protected internal set; }
        [DataMember]
        public int FileType { get; protected internal set; }
        [DataMember]
        public int ProcessID { get; private set; }
        [DataMember]
        public string ProcessName { get; protected internal set; }
        [DataMember]
        public string ProcessPath
        {
            get
            {
                return this.path;
            }
            // Sends the value through WinPath: quotes and \\?\ or \??\ prefixes are stripped,
            // doubled backslashes collapsed and the text lower-cased. ProcessName is filled from
            // the file name only while it is still empty.
            protected internal set
            {
                this.path = (WinPath)value;
                if (string.IsNullOrEmpty(ProcessName))
                    ProcessName = System.IO.Path.GetFileName(path);
            }
        }
        [DataMember]
        public string ProcessHash { get; protected internal set; }
        [DataMember]
        public string ProcessPublisher { get; protected internal set; }
        /// <summary>
        /// Kept as WinCmd so the executable and arguments can be split from it on demand.
        /// </summary>
        [DataMember]
        public WinCmd CommandLine { get; protected internal set; }
        [DataMember]
        public long FileSize { get; protected internal set; }
        [DataMember]
        public int ParentProcessID { get; private set; }
        [DataMember]
        public string ParentProcessName { get; protected internal set; }
        [DataMember]
        public string ParentProcessPath
        {
            get
            {
                return (string)this.parentpath;
            }
            // Normalized like ProcessPath, but ParentProcessName is not filled from it.
            protected internal set
            {
                this.parentpath = (WinPath)value;
            }
        }
        [DataMember]
        public int UserManuallyAllowed { get; protected internal set; }
        [DataMember]
        public int UserFalsePositive { get; protected internal set; }
        [DataMember]
        public int ScanResult { get; private set; }
        [DataMember]
        public double VoodooAiComposite { get; protected internal set; }
        [DataMember]
        public int WhitelistCloudResult { get; protected internal set; }
        [DataMember]
        public int FirewallStatus { get; protected internal set; }
        [DataMember]
        public string ApplicationName { get; private set; }
        [DataMember]
        public int WebApp { get; protected internal set; }
        [DataMember]
        public int UserWebApp { get; protected internal set; }
        [DataMember]
        public int VulnerableApp { get; protected internal set; }
        [DataMember]
        public int UserVulnerableApp { get; protected internal set; }

        /// <summary>
        /// ProcessName is assigned before ProcessPath, so a null name ends up as the path's file
        /// name: "C:\Tools\App.exe" gives ProcessPath "c:\tools\app.exe" and ProcessName "app.exe".
        /// </summary>
        public ProcessItem(DateTime _TimeStamp, string _User, string _Action, int _FileType, int _processID, string _processName, string _processPath, string _processHash, string _processPublisher, string _commandLine, long _fileSize, int _parentProcessId, string _parentProcessName, string _parentProcessPath, int _UserManuallyAllowed, int _UserFalsePositive, int _scanResult, double _VoodooAiComposite, int _WhitelistCloudResult, int _FirewallStatus, string _ApplicationName, int _WebApp, int _UserWebApp, int _VulnerableApp, int _UserVulnerableApp)
        {
            this.TimeStamp = _TimeStamp;
            if (_User == null)
            {
                this.User = string.Empty;
            }
            else
            {
                this.User = _User;
            }
            if (_Action == null)
            {
                this.Action = string.Empty;
            }
            else
            {
                this.Action = _Action;
            }
            this.FileType = _FileType;
            this.ProcessID = _processID;
            if (_processName == null)
            {
                this.ProcessName = string.Empty;
            }
            else
            {
                // ToLower here follows the current culture, while WinPath lower-cases with the
                // invariant culture.
                this.ProcessName = _processName.ToLower();
            }
            if (_processPath == null)
            {
                this.ProcessPath = string.Empty;
            }
            else
            {
                this.ProcessPath = _processPath.ToLower();
            }
            if (_processHash == null)
            {
                this.ProcessHash = string.Empty;
            }
            else
            {
                this.ProcessHash = _processHash.ToLower();
            }
            if (_processPublisher == null)
            {
                this.ProcessPublisher = string.Empty;
            }
            else
            {
                // Publisher, like User, Action and ApplicationName, keeps its case; the name,
                // path, hash and command line fields are lower-cased.
                this.ProcessPublisher = _processPublisher;
            }
            if (_commandLine == null)
            {
                // An empty command line parses to no process and no arguments, so both WinCmd
                // properties then return null.
                this.CommandLine = (WinCmd)string.Empty;
            }
            else
            {
                this.CommandLine = (WinCmd)_commandLine.ToLower();
            }
            this.FileSize = _fileSize;
            this.ParentProcessID = _parentProcessId;
            if (_parentProcessName == null)
            {
                this.ParentProcessName = string.Empty;
            }
            else
            {
                this.ParentProcessName = _parentProcessName.ToLower();
            }
            if (_parentProcessPath == null)
            {
                this.ParentProcessPath = string.Empty;
            }
            else
            {
                this.ParentProcessPath = _parentProcessPath.ToLower();
            }
            this.UserManuallyAllowed = _UserManuallyAllowed;
            this.UserFalsePositive = _UserFalsePositive;
            this.ScanResult = _scanResult;
            this.VoodooAiComposite = _VoodooAiComposite;
            this.WhitelistCloudResult = _WhitelistCloudResult;
            this.FirewallStatus = _FirewallStatus;
            if (_ApplicationName == null)
            {
                this.ApplicationName = string.Empty;
            }
            else
            {
                this.ApplicationName = _ApplicationName;
            }
            this.WebApp = _WebApp;
            this.UserWebApp = _UserWebApp;
            this.VulnerableApp = _VulnerableApp;
            this.UserVulnerableApp = _UserVulnerableApp;
        }
        #region IDisposable Support
        /// <summary>
        /// Makes repeated Dispose calls no-ops; nothing else is released.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Backing fields for the two path properties; the properties, not these fields, carry
        /// DataMember.
        /// </summary>
        private WinPath path;
        private WinPath parentpath;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Virtual so a subclass can release its own resources; this class only records that it was
        /// disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        #endregion
    }
}
