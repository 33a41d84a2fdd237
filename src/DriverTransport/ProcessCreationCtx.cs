using System;
using System.Runtime.Serialization;
using System.Threading;

namespace DriverTransport
{
    /// <summary>
    /// One process creation waiting for the client's verdict.
    /// </summary>
    [DataContract]
    public class ProcessCreationCtx : IDisposable
    {
        public ProcessCreationCtx()
        {
            Info = new ProcessCreationInfo();
            Handle = new ManualResetEvent(false);
        }

        [DataMember]
        public UInt64 Id { get; set; }

        [DataMember]
        public ProcessCreationInfo Info { get; set; }

        [DataMember]
        public bool Allowed { get; set; }

        /* Set by CompleteProcess once the verdict is in; not sent to the client. */
        public ManualResetEvent Handle { get; private set; }

        public void Dispose()
        {
            if (Handle != null)
            {
                Handle.Dispose();
                Handle = null;
            }
        }
    }

    /// <summary>
    /// What the driver and the service know of the new process.
    /// </summary>
    [DataContract]
    public class ProcessCreationInfo
    {
        [DataMember]
        public Int32 ProcessId { get; set; }

        [DataMember]
        public String ProcessName { get; set; }

        [DataMember]
        public String ProcessPath { get; set; }

        [DataMember]
        public String ProcessCommandLine { get; set; }

        [DataMember]
        public Int64 ProcessFileSize { get; set; }

        [DataMember]
        public String ProcessHash { get; set; }

        [DataMember]
        public Int32 ParentProcessId { get; set; }

        [DataMember]
        public String ParentProcessName { get; set; }

        [DataMember]
        public String ParentProcessPath { get; set; }
    }
}
