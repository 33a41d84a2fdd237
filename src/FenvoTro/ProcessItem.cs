/*
 * Holds one observation of a process as a data-contract record: who ran it, its paths, hash,
 * publisher, command line and size, its parent, scan and cloud results, firewall status and app
 * flags. The constructors turn null strings into empty ones and lowercase names, paths, hash and
 * command line, while user, action, publisher and application name keep their case. Paths pass
 * through WinPath and the command line through WinCmd on the way in. The path setter fills in the
 * process name from the file name when none was given. Properties with private setters are fixed
 * at construction; the others stay writable from derived classes and the same assembly.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.IO;
using FenvoTro;

namespace FenvoTro
{
    /// <summary>
    /// DataMember is on every public property and on no field, so a DataContractSerializer writes
    /// the properties and leaves out the backing fields and the disposed flag.
    /// </summary>
    [DataContract]
    public class ProcessItem : IDisposable
    {

        private DateTime _TimeStamp;

        [DataMember]
        public DateTime TimeStamp
        {
            get { return this._TimeStamp; }
            // The private setter means the timestamp is set only by the constructors.
            private set { this._TimeStamp = value; }
        } //TimeStamp

        private string _User;

        [DataMember]
        public string User
        {
            get { return this._User; }
            private set { this._User = value; }
        } //User


        private string _Action;

        [DataMember]
        public string Action
        {
            get { return this._Action; }
            // protected internal lets derived types and any code in this assembly change the
            // action after construction, unlike TimeStamp, User, ProcessID or ScanResult.
            protected internal set { this._Action = value; }
        } //Action


        private int _FileType;

        [DataMember]
        public int FileType
        {
            get { return this._FileType; }
            protected internal set { this._FileType = value; }
        } //FileType

        private int _ProcessID;

        [DataMember]
        public int ProcessID
        {
            get { return this._ProcessID; }
            private set { this._ProcessID = value; }
        } //ProcessID


        private string _ProcessName;
        [DataMember]
        public string ProcessName
        {
            get { return this._ProcessName; }
            protected internal set { this._ProcessName = value; }
        } //ProcessName


        /// <summary>
        /// Stored as a WinPath, so every assignment is normalized: quotes and prefixes are
        /// stripped, slashes are converted and the text is lowercased. The public property still
        /// reads and writes plain strings through the conversion operators.
        /// </summary>
        private WinPath _ProcessPath;

        [DataMember]
        public string ProcessPath
        {
            get { return this._ProcessPath; }
            // ProcessName is derived only when it is empty. The constructor sets ProcessName
            // first, so a null name becomes empty and a path of "C:\Tools\App.EXE" then yields
            // "app.exe" here; a name that was given is never overwritten.
            protected internal set { this._ProcessPath = (WinPath)value; if (String.IsNullOrEmpty(_ProcessName)) _ProcessName = Path.GetFileName(_ProcessPath); }
        } //ProcessPath

        private string _ProcessHash;

        /// <summary>
        /// The constructor lowercases the hash, so the stored value has one case.
        /// </summary>
        [DataMember]
        public string ProcessHash
        {
            get { return this._ProcessHash; }
            protected internal set { this._ProcessHash = value; }
        } //ProcessHash


        private string _ProcessPublisher;

        [DataMember]
        public string ProcessPublisher
        {
            get { return this._ProcessPublisher; }
            protected internal set { this._ProcessPublisher = value; }
        }//ProcessPublisher


        /// <summary>
        /// The command text is kept whole and split into executable and arguments only when its
        /// Process or Arguments parts are read.
        /// </summary>
        private WinCmd _CommandLine;

        [DataMember]
        public WinCmd CommandLine
        {
            get { return this._CommandLine; }
            protected internal set { this._CommandLine = value; }
        }//CommandLine


        private long _FileSize;

        /// <summary>
        /// Stored as long; the snapshot constructor casts it from ulong.
        /// </summary>
        [DataMember]
        public long FileSize
        {
            get { return this._FileSize; }
            protected internal set { this._FileSize = value; }
        }//FileSize  

        private int _ParentProcessID;

        [DataMember]
        public int ParentProcessID
        {
            get { return this._ParentProcessID; }
            private set { this._ParentProcessID = value; }
        }//ParentProcessID

        private string _ParentProcessName;

        [DataMember]
        public string ParentProcessName
        {
            get { return this._ParentProcessName; }
            protected internal set { this._ParentProcessName = value; }
        }//ParentProcessName


        private WinPath _ParentProcessPath;

        [DataMember]
        public string ParentProcessPath
        {
            get { return this._ParentProcessPath; }
            // The parent path gets the same WinPath normalization but, unlike ProcessPath, does
            // not fill in ParentProcessName.
            protected internal set { this._ParentProcessPath = (WinPath)value; }
        }//ParentProcessPath


        private int _UserManuallyAllowed;

        /// <summary>
        /// These user flags are plain ints that are set by the constructor and can be changed
        /// within the assembly; nothing in this class reads their values.
        /// </summary>
        [DataMember]
        public int UserManuallyAllowed
        {
            get { return this._UserManuallyAllowed; }
            protected internal set { this._UserManuallyAllowed = value; }
        }//UserManuallyAllowed


        private int _UserFalsePositive;

        [DataMember]
        public int UserFalsePositive
        {
            get { return this._UserFalsePositive; }
            protected internal set { this._UserFalsePositive = value; }
        }//UserFalsePositive

        private int _ScanResult;

        [DataMember]
        public int ScanResult
        {
            get { return this._ScanResult; }
            // The private setter limits ScanResult to the values passed to the constructors.
            private set { this._ScanResult = value; }
        }//ScanResult

        private DateTime _VTScanDate;

        /// <summary>
        /// The VT fields are set only by the snapshot constructor; the other constructor leaves
        /// them at DateTime.MinValue and 0.
        /// </summary>
        [DataMember]
        public DateTime VTScanDate
        {
            get { return this._VTScanDate; }
            protected internal set { this._VTScanDate = value; }
        }//VTScanDate

        private int _VTThreatsDetected;

        [DataMember]
        public int VTThreatsDetected
        {
            get { return this._VTThreatsDetected; }
            protected internal set { this._VTThreatsDetected = value; }
        }//VTThreatsDetected

        private int _VTEngineCount;

        [DataMember]
        public int VTEngineCount
        {
            get { return this._VTEngineCount; }
            protected internal set { this._VTEngineCount = value; }
        }//VTEngineCount

        private int _VTFalsePositives;

        [DataMember]
        public int VTFalsePositives
        {
            get { return this._VTFalsePositives; }
            protected internal set { this._VTFalsePositives = value; }
        }//VTFalsePositives

        private double _VoodooAiComposite;
        [DataMember]
        public double VoodooAiComposite
        {
            get { return this._VoodooAiComposite; }
            protected internal set { this._VoodooAiComposite = value; }
        }

        private int _WhitelistCloudResult;

        [DataMember]
        public int WhitelistCloudResult
        {
            get { return this._WhitelistCloudResult; }
            protected internal set { this._WhitelistCloudResult = value; }
        }//WhitelistCloudResult

        private int _FirewallStatus;

        /// <summary>
        /// Firewall.CheckAddFirewallRule takes an int status of the same name, where 1 blocks
        /// inbound, 2 outbound and 3 both.
        /// </summary>
        [DataMember]
        public int FirewallStatus
        {
            get { return this._FirewallStatus; }
            protected internal set { this._FirewallStatus = value; }
        }//_FirewallStatus

        private string _ApplicationName;

        [DataMember]
        public string ApplicationName
        {
            get { return this._ApplicationName; }
            private set { this._ApplicationName = value; }
        }//ApplicationName

        private int _WebApp;

        [DataMember]
        public int WebApp
        {
            get { return this._WebApp; }
            protected internal set { this._WebApp = value; }
        }//WebApp

        private int _UserWebApp;

        [DataMember]
        public int UserWebApp
        {
            get { return this._UserWebApp; }
            protected internal set { this._UserWebApp = value; }
        }//UserWebApp

        private int _VulnerableApp;

        [DataMember]
        public int VulnerableApp
        {
            get { return this._VulnerableApp; }
            protected internal set { this._VulnerableApp = value; }
        }//VulnerableApp

        private int _UserVulnerableApp;

        [DataMember]
        public int UserVulnerableApp
        {
            get { return this._UserVulnerableApp; }
            protected internal set { this._UserVulnerableApp = value; }
        }//UserVulnerableApp


        // Flag: Has Dispose already been called?
        private bool disposed;

        //Constructor
        public ProcessItem(DateTime _TimeStamp, string _User, string _Action, int _FileType, int _processID, string _processName, string _processPath, string _processHash, string _processPublisher, string _commandLine, long _fileSize, int _parentProcessId, string _parentProcessName, string _parentProcessPath, int _UserManuallyAllowed, int _UserFalsePositive, int _scanResult, double _VoodooAiComposite, int _WhitelistCloudResult, int _FirewallStatus, string _ApplicationName, int _WebApp, int _UserWebApp, int _VulnerableApp, int _UserVulnerableApp)
        {
            // Assignments go through the property setters, so the paths are normalized by WinPath
            // and the command line is wrapped in WinCmd.
            this.TimeStamp = _TimeStamp;
            // A null user becomes an empty string; each string parameter below follows the same
            // null-to-empty rule.
            if (_User == null)
            {
                this.User = String.Empty;
            }
            else
            {
                this.User = _User;
            }
            if (_Action == null)
            {
                this.Action = String.Empty;
            }
            else
            {
                this.Action = _Action;
            }
            this.FileType = _FileType;
            this.ProcessID = _processID;
            if (_processName == null)
            {
                this.ProcessName = String.Empty;
            }
            else
            {
                // ToLower without an argument uses the current culture's rules, while WinPath
                // lowercases paths with invariant rules.
                this.ProcessName = _processName.ToLower();
            }
            if (_processPath == null)
            {
                // An empty path still goes through WinPath, and because ProcessName was already
                // set, a name that was null stays empty.
                this.ProcessPath = String.Empty;
            }
            else
            {
                // Lowercased here and again inside WinPath, so "\\?\C:\A.exe" is stored as
                // "c:\a.exe".
                this.ProcessPath = (_processPath.ToLower());
            }
            if (_processHash == null)
            {
                this.ProcessHash = String.Empty;
            }
            else
            {
                this.ProcessHash = _processHash.ToLower();
            }
            if (_processPublisher == null)
            {
                this.ProcessPublisher = String.Empty;
            }
            else
            {
                this.ProcessPublisher = _processPublisher;
            }
            if (_commandLine == null)
            {
                this.CommandLine = (WinCmd)String.Empty;
            }
            else
            {
                // The text is lowercased before wrapping, so the parsed process and arguments are
                // lowercase too.
                this.CommandLine = (WinCmd)_commandLine.ToLower();
            }
            this.FileSize = _fileSize;
            this.ParentProcessID = _parentProcessId;
            if (_parentProcessName == null)
            {
                this.ParentProcessName = String.Empty;
            }
            else
            {
                this.ParentProcessName = _parentProcessName.ToLower();
            }
            if (_parentProcessPath == null)
            {
                this.ParentProcessPath = String.Empty;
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
                this.ApplicationName = String.Empty;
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

        //Constructor with the scan values of a snapshot
        public ProcessItem(DateTime _TimeStamp, string _User, string _Action, int _FileType, uint _processID, string _processName, string _processPath, string _processHash, string _processPublisher, string _commandLine, ulong _fileSize, uint _parentProcessId, string _parentProcessName, string _parentProcessPath, int _UserManuallyAllowed, int _UserFalsePositive, int _scanResult, DateTime _VTScanDate, int _VTThreatsDetected, int _VTEngineCount, int _VTFalsePositives, double _VoodooAiComposite)
            : this(_TimeStamp, _User, _Action, _FileType, (int)_processID, _processName, _processPath, _processHash, _processPublisher, _commandLine, (long)_fileSize, (int)_parentProcessId, _parentProcessName, _parentProcessPath, _UserManuallyAllowed, _UserFalsePositive, _scanResult, _VoodooAiComposite, 0, 0, null, 0, 0, 0, 0)
        {
            // The snapshot constructor casts the unsigned IDs and size in the default unchecked
            // context, so an ID of 3000000000 becomes -1294967296. The cloud result, firewall
            // status and app flags start at 0 and the application name at empty, and then these
            // four VT values are added.
            this.VTScanDate = _VTScanDate;
            this.VTThreatsDetected = _VTThreatsDetected;
            this.VTEngineCount = _VTEngineCount;
            this.VTFalsePositives = _VTFalsePositives;
        }

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            // Calls the virtual overload, which derived classes can extend; in this class disposal
            // only records that it ran.
            Dispose(true);

        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here without effect.
            if (disposed)
                return;

            disposed = true;
        }
    }
}
