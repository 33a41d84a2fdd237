using System.Threading;

namespace DriverTransport
{
    /// <summary>
    /// One worker slot of the service: a process creation is handled in it at a time.
    /// </summary>
    public class ThreadDetails
    {
        private bool used;

        /* Marking the slot used again unsignals DoneEvent, so waiting on it blocks until the slot is done. */
        public bool Used
        {
            get { return used; }
            set
            {
                used = value;
                if (value)
                {
                    DoneEvent.Reset();
                }
            }
        }

        public DriverCommunication DriverComm { get; set; }

        public ManualResetEvent StartedEvent { get; } = new ManualResetEvent(false);

        public ManualResetEvent DoneEvent { get; } = new ManualResetEvent(false);
    }
}
