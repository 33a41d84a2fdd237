using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using DriverTransport;

namespace FenvoTro
{
    /// <summary>
    /// Respond to driver events and pending processes decisions.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class DriverCommunicationService : IDriverCommunicationService, IDisposable
    {
        #region Fields
        /// <summary>
        /// SYNC LOCK
        /// </summary>
        private static readonly object changeTable = new object();
        /// <summary>
        /// Driver communication interface.
        /// </summary>
        private DriverCommunication driverComm = null;
        /// <summary>
        /// Is client connected.
        /// </summary>
        private bool isConnected = false;
        /// <summary>
        /// Driver async threads context.
        /// </summary>
        private ThreadDetails[] threadsContext;
        private int maxThread = 0;
        private Thread myThread;
        private bool myThreadStop = false;
        private List<ProcessCreationCtx> contexts;
        private OperationContext channelCtx;
        private bool disposedValue = false;
        #endregion

        /// <summary>
        /// Create the service.
        /// </summary>
        public DriverCommunicationService()
        {
            DeveloperLog.LogInfo("[{0}] - DriverCommunicationService() - Created");
        }

        #region Public functions

        /// <summary>
        /// SERVICE - Connect to the driver and global initialize.
        /// </summary>
        public bool Connect(int threads)
        {
            try
            {
                DeveloperLog.LogDebug("[{0}] - Connect() - Start", threads);

                channelCtx = OperationContext.Current;
                contexts = new List<ProcessCreationCtx>();
                maxThread = threads - 1;
                // Calls the singleton of DriverCommunication
                try
                {
                    driverComm = DriverCommunication.GetInstance(threads);
                    isConnected = true;
                    OperationContext.Current.Channel.Faulted += OnPipeClosed;
                    OperationContext.Current.Channel.Closed += OnPipeClosed;
                }
                catch (DriverCommunicationException e)
                {
                    DeveloperLog.LogError("[{0}] - Connect() - " + e.Message); // DriverCommunication.GetInstance() error
                    return false;
                }
                // Allocate driver threads
                threadsContext = new ThreadDetails[maxThread + 1];
                for (int index = 0; index <= maxThread; index++)
                    threadsContext[index] = new ThreadDetails();
                // Launch message handler thread
                myThreadStop = false;
                myThread = new Thread(OnProcessMessage);
                myThread.Name = "[{0}] - DriverCommunicationService";
                myThread.IsBackground = true;
                myThread.Priority = ThreadPriority.AboveNormal;
                myThread.Start();
                // Notify driver this o.O:
                // FILTER PROCESS -> protection entering
                driverComm.SendProtectionRequest(Process.GetProcessesByName(DataUtil.ENGINE_PROCESS_NAME).First(),
                    Process.GetCurrentProcess());
                return true;
            }
            catch (Exception ex)
            {
                DeveloperLog.LogError("[{0}] - Connect() - " + ex.Message + " - " + ex.StackTrace);
                // Stop the driver and thread already started
                Disconnect();

                return false;
            }
        }
        /// <summary>
        /// PRIVATE - On process message.
        /// </summary>
        private void OnProcessMessage()
        {
            try
            {
                DeveloperLog.LogDebug("[{0}] - OnProcessMessage() - Start");

                while (myThreadStop == false)
                {
                    // Find a free thread slot for waiting
                    ThreadDetails thDetails = null;
                    for (int index = 0; index <= maxThread; index++)
                        if (threadsContext[index].Used == false)
                        {
                            thDetails = threadsContext[index];
                            break;
                        }
                    // Take the free slot on this thread
                    new Action(() =>
                    {
                        // No free slot, stop handling
                        if (thDetails == null)
                        {
                            DeveloperLog.LogInfo("[{0}] - OnProcessMessage() - No free slot");
                            myThreadStop = true;
                            return;
                        }
                        if (thDetails.Used == true)
                            return;
                        // We have a free slot
                        thDetails.Used = true;
                        thDetails.DriverComm = driverComm;
                        ThreadPool.QueueUserWorkItem(new WaitCallback(HandleSingleProcess), thDetails);
                        // Wait for request
                        BeginWaitForDriverEvent();
                    }).Invoke();
                    // Wait methods that will be used
                    List<WaitHandle> arrayForWait = new List<WaitHandle>();
                    // Loop & Add to wait
                    for (int index = 0; index <= maxThread; index++)
                    {
                        if (threadsContext[index].Used == true)
                            arrayForWait.Add(threadsContext[index].DoneEvent.WaitHandle);
                    }
                    // Wait for one of them
                    if (arrayForWait.Count == maxThread + 1)
                        WaitHandle.WaitAny(arrayForWait.ToArray());
                }
                // We are closing, disconnect
                Disconnect();

                DeveloperLog.LogDebug("[{0}] - OnProcessMessage() - Stop");
            }
            catch (Exception e)
            {
                DeveloperLog.LogError("[{0}] - OnProcessMessage() - " + e.Message + " - " + e.StackTrace);
            }
        }
        /// <summary>
        /// SERVICE - Wait for Driver message.
        /// </summary>
        public void BeginWaitForDriverEvent()
        {
            // After we stop we don't care being called again
            if (myThreadStop == true)
                return;
            // Block waiting for driver event
            try { driverComm.SendRequestMessage(); }
            catch (DriverCommunicationException e)
            {
                DeveloperLog.LogError("[{0}] - BeginWaitForDriverEvent() - " + String.Format("DriverCommunicationException - {0}", e.HResult));
                // Invalid handle (E_HANDLE), the driver connection is gone
                if (e.HResult == unchecked((int)0x80070006))
                {
                    Disconnect(); // Notify driver
                    DeveloperLog.LogError("[{0}] - BeginWaitForDriverEvent() - Unexpected error: " + e.Message + " - " + e.StackTrace);
                }
            }
        }
        /// <summary>
        /// Handle driver messages - THREADED
        /// </summary>
        /// <param name="threadContext"></param>
        public void HandleSingleProcess(Object threadContext)
        {
            // We are down, wont be using this
            if (myThreadStop == true)
                return;
            // Get this thread context
            ThreadDetails thisTh = (ThreadDetails)threadContext;
            DriverCommunication driverComm = thisTh.DriverComm;
            // Wait for driver event
            int processId = 0;
            String processName = String.Empty;
            String processPath = String.Empty;
            String processCLI = String.Empty;
            long processFileSize = 0;
            Int32 processParentId = 0;
            String ppath = String.Empty;
            String pname = String.Empty;
            DriverResponse driverMessage = null;
            try
            {
                try
                {
                    driverMessage = driverComm.WaitForResponse();
                    if (driverMessage == null)
                        return;
                }
                catch (DriverCommunicationException e)
                {
                    DeveloperLog.LogError(String.Format("[{0}] - HandleSingleProcess() - DriverCommunicationException {0}", e.HResult));
                    return;
                }
                // Read message
                driverMessage.ReadResponse(out processId, out processName, out processPath, out processCLI, out processParentId, out pname, out ppath, out processFileSize);
                // First of all check environment variable
                if (processPath.StartsWith("%windir%"))
                    processPath = processPath.Replace("%windir%", Environment.GetEnvironmentVariable("windir"));
                // A callback handler for each process notification
                using (ProcessCreationCtx procInfo = new ProcessCreationCtx())
                {
                    // Fill information
                    procInfo.Id = driverMessage.Id;
                    procInfo.Info.ProcessId = processId;
                    procInfo.Info.ProcessName = processName;
                    procInfo.Info.ProcessPath = processPath;
                    procInfo.Info.ProcessCommandLine = processCLI;
                    procInfo.Info.ProcessFileSize = processFileSize;
                    if (File.Exists(processPath))
                    {
                        procInfo.Info.ProcessHash = Crypto.GetSHA256(processPath);
                        if (procInfo.Info.ProcessFileSize == 0)
                            procInfo.Info.ProcessFileSize = new FileInfo(processPath).Length;
                    }
                    procInfo.Info.ParentProcessId = processParentId;
                    procInfo.Info.ParentProcessPath = ppath;
                    procInfo.Info.ParentProcessName = pname;
                    // Insert into (Syncronized) Q
                    lock (changeTable)
                        contexts.Add(procInfo);
                    // Send driver event (considered in one call)
                    IHandleProcessCallback callback = channelCtx.GetCallbackChannel<IHandleProcessCallback>();
                    // Send event to client
                    if (channelCtx.Channel.State == CommunicationState.Opened && isConnected == true)
                    {
                        // Send event to client
                        try { callback.OnProcessCreation(procInfo); }
                        catch (Exception e) { DeveloperLog.LogError("[{0}] - HandleSingleProcess() - Client gone: " + e.Message); /* allow ASAP */ procInfo.Allowed = true; procInfo.Handle.Set(); }
                    }
                    else { DeveloperLog.LogError("[{0}] - HandleSingleProcess() - OperationContext.Current.Channel.State = {0}", channelCtx.Channel.State); /* IGNORE - This will block (waiting for event handle) and other processes will be blocked, allow ASAP */ procInfo.Allowed = true; procInfo.Handle.Set(); }
                    // Wait client response
                    if (isConnected == true)
                        procInfo.Handle.WaitOne();
                    else procInfo.Allowed = true;
                    // Remove from Q - LOCK
                    lock (changeTable)
                        contexts.Remove(procInfo);
                    // Send the answer to driver
                    try { driverMessage.ReplyToDriver(procInfo.Allowed); }
                    catch (DriverCommunicationException driverError)
                    {
                        DeveloperLog.LogError("[{0}] - HandleSingleProcess() - " + "DriverCommunicationException {0}", driverError.HResult);
                    }
                }
            }
            catch (Exception e)
            {
                DeveloperLog.LogError("[{0}] - HandleSingleProcess() - " + e.Message + " - " + e.StackTrace);
            }
            // Cleanup
            finally
            {
                // Mark as free
                thisTh.Used = false;
                // Notify main thread that he can wait for more requests
                thisTh.DoneEvent.Set();
            }
        }
        /// <summary>
        /// Disconnect from the driver.
        /// </summary>
        public void Disconnect()
        {
            int index = 0;
            try
            {
                if (isConnected == false)
                    return;
                DeveloperLog.LogDebug("[{0}] - OnClientConnect() - ");
                // As no other messages are expected to recieve, we  close driver asynchronous thread handling
                myThreadStop = true;
                // No client ;(
                isConnected = false;
                // Cancel any sync I/Os (this will place sync in waiting)
                driverComm.CancelIo();
                // Allow the processes still waiting for the client
                lock (changeTable)
                    foreach (ProcessCreationCtx pending in contexts)
                    {
                        pending.Allowed = true;
                        pending.Handle.Set();
                    }
                // Wait for all Driver requests to complete
                for (index = 0; index <= maxThread; index++)
                    if (threadsContext[index].Used == true)
                        threadsContext[index].DoneEvent.Wait(/* Release worker thread wait and our thread thats waiting for iocomp */200);
                driverComm.Dispose();
                driverComm = null;
                // Hope they won't, but lets try to just not have our main thread "hang"
                if (Thread.CurrentThread != myThread)
                    myThread.Join();
                // Done
                DeveloperLog.LogDebug("[{0}] - OnClientConnect() - Finish");
            }
            catch (Exception e)
            {
                DeveloperLog.LogError("[{0}] - Disconnect() - " + e.Message + " - " + e.StackTrace);
            }
        }
        /// <summary>
        /// SERVICE - Complete a specifc process.
        /// </summary>
        /// <param name="ctxId"></param>
        /// <param name="allow"></param>
        public void CompleteProcess(UInt64 ctxId, Boolean allow)
        {
            try
            {
                lock (changeTable)
                {
                    ProcessCreationCtx pItem = contexts.Find((p) => { return p.Id == ctxId; });
                    if (pItem != null)
                    {
                        pItem.Allowed = allow;
                        pItem.Handle.Set();
                    }
                }
            }
            catch (Exception e)
            {
                DeveloperLog.LogError("[{0}] - CompleteProcess() - " + e.Message + " - " + e.StackTrace);
            }
        }
        #endregion

        #region Private functions
        /// <summary>
        /// PRIVATE - On Client Callback close the pipe.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPipeClosed(object sender, EventArgs e)
        {
            try
            {
                DeveloperLog.LogDebug("[{0}] - OnPipeClosed() - ");
                // Client exits without disconnect
                (sender as IContextChannel).Faulted -= OnPipeClosed;
                (sender as IContextChannel).Closed -= OnPipeClosed;
                // Not expected ? (Forced drop)
                if (isConnected == false)
                    return;
                // This marks Client Off
                Disconnect();
            }
            catch (Exception ex)
            {
                DeveloperLog.LogError("[{0}] - OnPipeClosed() - " + ex.Message + " - " + ex.StackTrace);
            }
        }
        #endregion

        #region IDisposable Support
        /// <summary>
        /// PUBLIC (API) - Dispose the class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// PROTECTED - On Dispose function.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposedValue == true)
                return;
            Disconnect();
            disposedValue = true;
        }
        /// <summary>
        /// PROTECTED - Dispose class.
        /// </summary>
        ~DriverCommunicationService()
        {
            Dispose(false);
        }
        #endregion
    }
}
