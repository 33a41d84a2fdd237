/*
 * Relays process-creation notifications from a kernel driver to a connected WCF client and sends
 * the client's allow/deny verdict back to the driver. Connect saves the caller's operation
 * context, opens the driver connection, allocates worker slots and starts a background main loop.
 * For each free slot, the loop queues HandleSingleProcess on the thread pool and posts a new
 * driver read. When every slot is busy, it waits for one to finish. Each handler reads a driver
 * message, registers a ProcessCreationCtx in a shared list, invokes the client callback and blocks
 * until CompleteProcess or Disconnect signals it, then replies to the driver. Disconnect can be
 * triggered by the client, by a channel fault or close, by a specific read error, or by disposal;
 * it allows every pending process and tears down the driver link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Collections;
using DriverTransport;

namespace FenvoTro
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
    /* Reentrant is needed as CompleteProcess is called from a callback from
     * process creation notification which is still processing. */
    ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class DriverCommunicationService : IDriverCommunicationService, IDisposable
    {
        public DriverCommunicationService()
        {
            DeveloperLog.LogInfo("DriverCommunicationService ctor.");
        }

        /// <summary>
        /// Guards processCreationCtxs, which is touched by the worker handlers, by CompleteProcess
        /// on WCF threads and by Disconnect.
        /// </summary>
        private static Object lockObject = new Object();
        /// <summary>
        /// Returns false if the driver cannot be opened or any later setup step throws. The threads
        /// value sets how many notifications can be in flight at once.
        /// </summary>
        public bool Connect(int threads)
        {
            bool success = false;

            try
            {
                DeveloperLog.LogDebug("Connected request from client. Threads: {0}", threads);

                // The context is kept because thread-pool workers have no OperationContext.Current
                // but still need this client's callback channel.
                channelCtx = OperationContext.Current;
                processCreationCtxs = new List<ProcessCreationCtx>();

                // maxThread is an inclusive upper index, so threads = 4 gives maxThread = 3 and
                // worker slots 0 through 3.
                maxThread = threads - 1;

                try
                {
                    driverComm = DriverCommunication.GetInstance(threads);
                    connected = true;

                    // If the client's channel faults or closes, ChannelHandler disconnects so that
                    // blocked handlers are released instead of waiting for a verdict that will
                    // never come.
                    OperationContext.Current.Channel.Faulted += new System.EventHandler(ChannelHandler);
                    OperationContext.Current.Channel.Closed += new System.EventHandler(ChannelHandler);
                }
                catch (DriverCommunicationException ex)
                {
                    // connected is still false here, so nothing else needs undoing.
                    DeveloperLog.LogError("Failed to connect to driver. Exception: " + ex.Message);
                    success = false;
                    return success;
                }

                worker = new ThreadDetails[maxThread + 1];
                for (Int32 i = 0; i <= maxThread; i++)
                {
                    worker[i] = new ThreadDetails();
                }

                // As a background thread, the loop does not keep the host process alive on
                // shutdown.
                mainLoopThread = new Thread(ThreadFunction);
                stopped = false;
                mainLoopThread.Name = "DriverCommunicationService";
                mainLoopThread.IsBackground = true;
                mainLoopThread.Priority = ThreadPriority.AboveNormal;
                mainLoopThread.Start();

                // Make sure that we trigger a fake protection request in order to initialize all pending IO requests
                // have to be done just one time after all threads have been created in order to trigger very first IO irp in kernel.
                driverComm.SendProtectionRequest(Process.GetProcessesByName("explorer").First<Process>(), Process.GetCurrentProcess());

                success = true;
            }
            catch (Exception ex)
            {
                // Any failure after the driver opened lands here, including First finding no
                // process named explorer. Disconnect then tears down whatever was set up.
                DeveloperLog.LogError("Failed to connect. Exception: " + ex.Message + ". Stack trace: " + ex.StackTrace);
                Disconnect();
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Runs on mainLoopThread until Disconnect sets stopped. The final Disconnect call returns
        /// at once when it was the trigger, because connected is already false.
        /// </summary>
        private void ThreadFunction()
        {
            try
            {
                ThreadDetails tCtx = null;
                DeveloperLog.LogDebug("ThreadFunction()");

                while (!stopped)
                {
                    // Select one free worker thread
                    tCtx = null;
                    // Picks the lowest-index free slot.
                    for (int i = 0; i <= maxThread; i++)
                    {
                        if (worker[i].Used == false)
                        {
                            tCtx = worker[i];
                            break;
                        }
                    }

                    if (tCtx == null)
                    {
                        DeveloperLog.LogInfo("We hit max number of worker threads in parallel, waiting for at least one request to be done");
                    }
                    else
                    {
                        // The slot is marked Used before the work item is queued so the next pass
                        // cannot hand it out twice; the handler clears it in its finally block.
                        tCtx.Used = true;
                        tCtx.DriverComm = driverComm;
                        /* Handle process creation in own thread */
                        ThreadPool.QueueUserWorkItem(this.HandleSingleProcess, tCtx);

                        /*
                         * Start a driver read as fast as possible and not wait for the above
                         * process creation to complete
                         */
                        BeginWaitForDriverEvent();
                    }

                    // The loop waits only when every slot is busy; otherwise it goes straight
                    // round to claim another. With threads = 2, slot 0 is claimed and the loop
                    // repeats, then slot 1 is claimed and both DoneEvents are waited on.
                    List<ManualResetEvent> doneEvents = new List<ManualResetEvent>();
                    for (int i = 0; i <= maxThread; i++)
                    {
                        if (worker[i].Used == true)
                        {
                            doneEvents.Add(worker[i].DoneEvent);
                        }
                    }

                    if(doneEvents.Count == maxThread + 1)
                    {
                        var events = doneEvents.ToArray();
                        WaitHandle.WaitAny(events);
                    }
                }

                // Stop threads
                Disconnect();

                DeveloperLog.LogDebug("ThreadFunction leaving...");
            }
            catch (Exception ex)
            {
                DeveloperLog.LogError("Failed in main loop. Exception: " + ex.Message + ". Stack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Posts a read request to the driver so that the next notification can be delivered to a
        /// waiting handler.
        /// </summary>
        public void BeginWaitForDriverEvent()
        {
            try
            {
                driverComm.SendRequestMessage();
            }
            catch (DriverCommunicationException ex)
            {
                DeveloperLog.LogError(string.Format("Failed wait for response. HResult: 0x{0:X0}", ex.HResult));

                // Only this HResult tears the connection down. Any other read error is logged and
                // the loop keeps going.
                if (ex.HResult == unchecked((int)0x80070006))
                {
                    Disconnect();
                    DeveloperLog.LogError("Failed wait for response. Exception: " + ex.Message + ". Stack trace: " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// threadContext must be the ThreadDetails slot assigned by ThreadFunction. The slot is
        /// released in finally whatever happens.
        /// </summary>
        public void HandleSingleProcess(Object threadContext)
        {
            DriverCommunication driverComm = null;
            Int32 pid = 0;
            String processName = string.Empty;
            String processPath = string.Empty;
            String cmdLine = string.Empty;
            Int64 processFileSize = 0;
            Int32 parentPid = 0;
            String parentProcessPath = string.Empty;
            String parentProcessName = string.Empty;
            DriverResponse driverResponse = null;
            ThreadDetails tCtx = (ThreadDetails)threadContext;

            try
            {
                driverComm = tCtx.DriverComm;

                tCtx.StartedEvent.Set();

                try
                {
                    // On failure driverResponse stays null, the handler skips straight to cleanup
                    // and the slot is freed without any reply.
                    driverResponse = driverComm.WaitForResponse();
                }
                catch (DriverCommunicationException ex)
                {
                    DeveloperLog.LogError(string.Format("Failed wait for response. HResult: 0x{0:X0}", ex.HResult));
                }

                if (driverResponse != null)
                {
                    driverResponse.ReadResponse(out pid, out processName, out processPath, out cmdLine, out parentPid, out parentProcessName, out parentProcessPath, out processFileSize);

                    // Rewrites the kernel device path to a drive-letter path. For example, if
                    // QueryDosDevice maps "C:" to \Device\HarddiskVolume3, then
                    // \Device\HarddiskVolume3\Windows\a.exe becomes C:\Windows\a.exe. The appended
                    // backslash keeps HarddiskVolume1 from matching HarddiskVolume10. Paths with
                    // no match stay unchanged.
                    if (processPath.StartsWith(@"\Device\HarddiskVolume"))
                    {
                        /* The volume's device name back to the drive letter it is mounted on */
                        foreach (String drive in Environment.GetLogicalDrives())
                        {
                            StringBuilder device = new StringBuilder(260);
                            // A zero return from QueryDosDevice means the lookup failed, so that
                            // drive is skipped.
                            if (QueryDosDevice(drive.TrimEnd('\\'), device, device.Capacity) != 0 && processPath.StartsWith(device + @"\", StringComparison.OrdinalIgnoreCase))
                            {
                                processPath = drive.TrimEnd('\\') + processPath.Substring(device.Length);
                                break;
                            }
                        }
                    }

                    using (ProcessCreationCtx procCtx = new ProcessCreationCtx())
                    {
                        // This Id is the key the client passes back to CompleteProcess.
                        procCtx.Id = driverResponse.Id;

                        procCtx.Info.ProcessId = pid;
                        procCtx.Info.ProcessName = processName;
                        procCtx.Info.ProcessPath = processPath;
                        procCtx.Info.ProcessCommandLine = cmdLine;
                        procCtx.Info.ProcessFileSize = processFileSize;
                        // The hash is taken, and the size is read from disk when the driver
                        // reported 0, only if the resolved path exists as a file.
                        if (File.Exists(processPath))
                        {
                            procCtx.Info.ProcessHash = Crypto.GetSHA256(processPath);
                            if (procCtx.Info.ProcessFileSize == 0)
                            {
                                procCtx.Info.ProcessFileSize = new FileInfo(processPath).Length;
                            }
                        }
                        procCtx.Info.ParentProcessId = parentPid;
                        procCtx.Info.ParentProcessPath = parentProcessPath;
                        procCtx.Info.ParentProcessName = parentProcessName;

                        // The context is registered before the callback so that a reentrant
                        // CompleteProcess arriving during OnProcessCreation can find it.
                        lock (lockObject)
                        {
                            this.processCreationCtxs.Add(procCtx);
                        }

                        IHandleProcessCallback callback = this.channelCtx.GetCallbackChannel<IHandleProcessCallback>();
                        // When the channel is not open or the service is disconnecting, the
                        // process is allowed without asking the client.
                        if (this.channelCtx.Channel.State == CommunicationState.Opened && connected)
                        {
                            try
                            {
                                callback.OnProcessCreation(procCtx);
                            }
                            catch (Exception ex)
                            {
                                DeveloperLog.LogError("GUI not available. Exception: " + ex.Message);
                                procCtx.Allowed = true;
                                procCtx.Handle.Set();
                            }
                        }
                        else
                        {
                            DeveloperLog.LogError("GUI not available, state: {0}", this.channelCtx.Channel.State);
                            procCtx.Allowed = true;
                            procCtx.Handle.Set();
                        }

                        // Blocks with no timeout until CompleteProcess or Disconnect sets Handle.
                        if (connected)
                        {
                            procCtx.Handle.WaitOne();
                        }
                        else
                        {
                            procCtx.Allowed = true;
                        }

                        // Remove process before going out of scope, in order to cleanup context
                        lock (lockObject)
                        {
                            // After removal, a late CompleteProcess for this Id finds nothing and
                            // is ignored.
                            this.processCreationCtxs.Remove(procCtx);
                        }

                        try
                        {
                            driverResponse.ReplyToDriver(procCtx.Allowed);
                        }
                        catch (DriverCommunicationException ex)
                        {
                            DeveloperLog.LogError("Failed to reply to driver. HResult: 0x{0:X0}", ex.HResult);
                        }
                    }
                }

                // A full collection, a wait for finalizers and a second collection run after every
                // request, including ones where no response arrived.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception ex)
            {
                DeveloperLog.LogError("Error in HandlePendingCreations. Exception: " + ex.Message + ". Stack trace: " + ex.StackTrace);
            }
            finally
            {
                // DoneEvent is set before Used is cleared, which wakes a main loop waiting in
                // WaitAny.
                tCtx.DoneEvent.Set();
                tCtx.Used = false;
            }
        }

        /// <summary>
        /// Repeat calls return at once once connected is false. The order matters: stopping the
        /// loop, cancelling the pending read, releasing waiting handlers, then waiting for workers
        /// and disposing the driver.
        /// </summary>
        public void Disconnect()
        {
            Int32 i = 0;

            try
            {

                if (!connected)
                    return;

                DeveloperLog.LogDebug("Disconnect()");

                // stopped ends the main loop; clearing connected makes handlers allow processes
                // instead of blocking.
                stopped = true;
                connected = false;

                /* Cancel current pending IO if any */
                driverComm.CancelIo();

                /* Release the processes still waiting for the client's verdict */
                lock (lockObject)
                {
                    // Every process still awaiting a verdict is allowed, so its handler wakes and
                    // replies to the driver.
                    foreach (ProcessCreationCtx procCtx in processCreationCtxs)
                    {
                        procCtx.Allowed = true;
                        procCtx.Handle.Set();
                    }
                }

                /* Wait for all threads to complete */
                for (i = 0; i <= maxThread; i++)
                {
                    if (worker[i].Used)
                    {
                        // Each busy slot gets up to 200 ms, so four busy slots can delay teardown
                        // by about 800 ms. A timeout is only logged.
                        if (!worker[i].DoneEvent.WaitOne(200))
                        {
                            DeveloperLog.LogDebug("*** WaitOne() failed on thread: #{0}", i);
                        }
                    }
                }

                driverComm.Dispose();
                driverComm = null;

                // Joining from the main loop thread itself would deadlock. That happens when
                // Disconnect runs after the loop exits or from BeginWaitForDriverEvent inside the
                // loop.
                if (Thread.CurrentThread != mainLoopThread)
                {
                    mainLoopThread.Join();
                }

                DeveloperLog.LogDebug("Done!");
            }
            catch (Exception ex)
            {
                DeveloperLog.LogError("Failed to Disconnect(). Exception:" + ex.Message + ". Stack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Called by the client with its verdict. An unknown or already completed ctxId is ignored.
        /// </summary>
        public void CompleteProcess(UInt64 ctxId, bool allow)
        {
            ProcessCreationCtx procCtx = null;

            try
            {
                lock (lockObject)
                {
                    procCtx = this.processCreationCtxs.Find(p => p.Id == ctxId);
                    if (procCtx != null)
                    {
                        procCtx.Allowed = allow;
                        procCtx.Handle.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                DeveloperLog.LogError("Failed to CompleteProcess. Exception: " + ex.Message + ". Stack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Both handlers are removed so that only the first of Faulted or Closed triggers a
        /// disconnect.
        /// </summary>
        private void ChannelHandler(object sender, EventArgs e)
        {
            try
            {
                DeveloperLog.LogDebug("ChannelHandler()");
                IContextChannel channel = sender as IContextChannel;
                channel.Faulted -= new System.EventHandler(ChannelHandler);
                channel.Closed -= new System.EventHandler(ChannelHandler);

                if (connected)
                {
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                DeveloperLog.LogError("Failed to ChannelHandler. Exception: " + ex.Message + ". Stack trace: " + ex.StackTrace);
            }
        }

        #region IDisposable functions

        /* Public implementation of Dispose pattern callable by consumers. */
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /* Protected implementation of Dispose pattern. */
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes Disconnect run once per instance, whether reached through
            // Dispose or the finalizer.
            if (disposed)
                return;

            Disconnect();
            disposed = true;
        }

        ~DriverCommunicationService()
        {
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// Maps a DOS device name such as "C:" to its NT device path. It is used above to translate
        /// driver-reported paths.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 QueryDosDevice(String lpDeviceName, StringBuilder lpTargetPath, Int32 ucchMax);

        private DriverCommunication driverComm = null;
        /// <summary>
        /// True from a successful driver open until Disconnect. It decides whether handlers call
        /// the client and wait, or allow at once.
        /// </summary>
        private Boolean connected;
        private ThreadDetails[] worker;
        /// <summary>
        /// Highest valid index into worker, one less than the thread count given to Connect.
        /// </summary>
        private Int32 maxThread;
        private Thread mainLoopThread;
        private Boolean stopped;
        /// <summary>
        /// Contexts awaiting a client verdict, guarded by lockObject. It is recreated on each
        /// Connect.
        /// </summary>
        private List<ProcessCreationCtx> processCreationCtxs;
        private OperationContext channelCtx;
        private bool disposed = false;
    }
}
