/*
 * Runs the service end to end with a fresh fixture per test. The constructor starts explorer.sh in
 * the background as the shell, points DRIVER_PORT at a new port file and opens the host on a free
 * loopback port with Program.OpenHost. Dispose aborts the host, kills the shell and clears the
 * ambient transaction. Tests play the driver by appending tab-separated lines to the port file and
 * read the verdicts from its .replies file, while Client queues the callbacks for the test thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Transactions;
using DriverTransport;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The service job end to end: the service host as the program opens it, a duplex client,
    /// the shell's stand-in and the driver port's stand-in.
    /// </summary>
    public class DriverCommunicationServiceTests : IDisposable
    {
        private readonly int shellId;
        private readonly string port = TestFiles.NewPath("driver.port");
        private readonly string address;
        private readonly ServiceHost host;

        public DriverCommunicationServiceTests()
        {
            // Started in the background of a shell: Mono names a process that it started itself
            // after the script, not after the file the script executes.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "explorer.sh");
            // $0 is bound to the script path. The script runs in the background with its output
            // sent to /dev/null, so it does not hold the pipe open, and echo $! prints its pid,
            // which ReadToEnd returns once the launcher exits.
            var start = new ProcessStartInfo("sh", "-c 'sh \"$0\" >/dev/null 2>&1 & echo $!' '" + script + "'") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var launcher = Process.Start(start))
            {
                shellId = int.Parse(launcher.StandardOutput.ReadToEnd().Trim());
            }
            // Waits up to 100 × 50 ms, five seconds, for a process named explorer with that pid;
            // if it never appears, the loop simply ends.
            for (int i = 0; i < 100 && !Process.GetProcessesByName("explorer").Any(p => p.Id == shellId); i++)
            {
                Thread.Sleep(50);
            }
            // The variable is process-wide and ConnectFailsWhileTheDriverIsNotLoaded clears it, so
            // each fixture sets it again.
            Environment.SetEnvironmentVariable(DriverCommunication.PortVariable, port);

            address = "net.tcp://localhost:" + TestFiles.FreeLoopbackPort() + "/DriverCommunicationService";
            host = FenvoTro.Program.OpenHost(address);
        }

        public void Dispose()
        {
            host.Abort();
            Process.GetProcessById(shellId).Kill();
            // Mono's WCF leaves an ambient transaction on the thread that opens a host or a channel;
            // the SQLite connections that later tests open on this thread would enlist in it.
            Transaction.Current = null;
        }

        /// <summary>
        /// Callbacks arrive on service threads, and BlockingCollection hands them to the test
        /// thread without further locking.
        /// </summary>
        private class Client : IHandleProcessCallback
        {
            public readonly BlockingCollection<ProcessCreationCtx> Created = new BlockingCollection<ProcessCreationCtx>();
            public IDriverCommunicationService Service;

            public void OnProcessCreation(ProcessCreationCtx ctx)
            {
                Created.Add(ctx);
            }

            /// <summary>
            /// Fails the test if no callback comes within 30 seconds.
            /// </summary>
            public ProcessCreationCtx Next()
            {
                ProcessCreationCtx ctx;
                Assert.True(Created.TryTake(out ctx, 30000), "no process creation reached the client");
                return ctx;
            }

            /// <summary>
            /// Disconnect goes first so the service sees an orderly end before the channel is
            /// dropped.
            /// </summary>
            public void Disconnect()
            {
                Service.Disconnect();
                ((IClientChannel)Service).Abort();
            }
        }

        private Client NewClient()
        {
            var client = new Client();
            client.Service = new DuplexChannelFactory<IDriverCommunicationService>(
                new InstanceContext(client), new NetTcpBinding(SecurityMode.None), address).CreateChannel();
            return client;
        }

        private Client Connect(int threads)
        {
            Client client = NewClient();
            Assert.True(client.Service.Connect(threads));
            return client;
        }

        /// <summary>
        /// Fields follow the port line's order: pid, name, path, command line, parent pid, parent
        /// name, parent path, file size. For example, 101 and tool.exe start the line as 101, tab,
        /// tool.exe.
        /// </summary>
        private void WriteProcessCreation(params object[] fields)
        {
            File.AppendAllText(port, string.Join("\t", fields) + "\n");
        }

        /// <summary>
        /// Polls up to 600 × 50 ms, thirty seconds, until at least count lines exist, then returns
        /// whatever is there, so callers check the content themselves.
        /// </summary>
        private string[] Replies(int count)
        {
            string[] replies = ReadReplies();
            for (int i = 0; i < 600 && replies.Length < count; i++)
            {
                Thread.Sleep(50);
                replies = ReadReplies();
            }
            return replies;
        }

        /* Shares write access, so that the driver's stand-in can append a reply while the test reads. */
        private string[] ReadReplies()
        {
            string replies = port + ".replies";
            if (!File.Exists(replies))
            {
                return new string[0];
            }
            using (var reader = new StreamReader(new FileStream(replies, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // RemoveEmptyEntries drops the empty piece after the trailing newline.
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void ClientDecidesOnEachProcessCreationAndTheDriverGetsTheVerdict()
        {
            string program = TestFiles.NewPath("tool.exe");
            File.WriteAllText(program, "the program's bytes");
            // Two threads let both creations wait for verdicts at once; the callbacks may come in
            // either order, hence the sort by pid.
            Client client = Connect(2);

            WriteProcessCreation(101, "tool.exe", program, "tool.exe -q", 7, "parent.exe", "/opt/parent.exe", 0);
            WriteProcessCreation(102, "gone.exe", "/nowhere/gone.exe", "gone.exe", 8, "sh", "/bin/sh", 77);
            // Both wait for their verdicts at once.
            ProcessCreationCtx[] created = new[] { client.Next(), client.Next() }.OrderBy(c => c.Info.ProcessId).ToArray();
            ProcessCreationCtx tool = created[0], gone = created[1];

            Assert.Equal(101, tool.Info.ProcessId);
            Assert.Equal("tool.exe", tool.Info.ProcessName);
            Assert.Equal(program, tool.Info.ProcessPath);
            Assert.Equal("tool.exe -q", tool.Info.ProcessCommandLine);
            // Hash and size come from the file on disk, since the line said size 0. For gone.exe,
            // which is absent from disk, the hash is empty and the line's size 77 stands.
            Assert.Equal(TestFiles.Sha256Hex(program), tool.Info.ProcessHash);
            Assert.Equal(new FileInfo(program).Length, tool.Info.ProcessFileSize);
            Assert.Equal(7, tool.Info.ParentProcessId);
            Assert.Equal("parent.exe", tool.Info.ParentProcessName);
            Assert.Equal("/opt/parent.exe", tool.Info.ParentProcessPath);
            Assert.Equal(102, gone.Info.ProcessId);
            Assert.True(string.IsNullOrEmpty(gone.Info.ProcessHash));
            Assert.Equal(77, gone.Info.ProcessFileSize);
            Assert.Equal("/bin/sh", gone.Info.ParentProcessPath);
            Assert.NotEqual(tool.Id, gone.Id);

            client.Service.CompleteProcess(gone.Id, false);
            client.Service.CompleteProcess(tool.Id, true);
            // Replies are written in the order the verdicts were given, not the order of the
            // creations.
            Assert.Equal(new[] { gone.Id + "\t102\tblocked", tool.Id + "\t101\tallowed" }, Replies(2));
            ProcessCreationCtx again;
            // Each port line reaches the client only once.
            Assert.False(client.Created.TryTake(out again, 300));
            client.Disconnect();
        }

        [Fact]
        public void AfterDisconnectTheServiceLetsGoOfTheDriverAndANewClientConnects()
        {
            Client first = Connect(2);
            // While not disposed, GetInstance hands back the same object the service holds.
            DriverCommunication held = DriverCommunication.GetInstance(2);
            WriteProcessCreation(201, "a.exe", "/opt/a.exe", "a.exe", 1, "init", "/sbin/init", 5);
            first.Service.CompleteProcess(first.Next().Id, true);
            Replies(1);
            first.Disconnect();

            // The service disposed the port on disconnect, so a further call gets the closed
            // HResult.
            var closed = Assert.Throws<DriverCommunicationException>(() => held.SendRequestMessage());
            Assert.Equal(unchecked((int)0x80070006), closed.HResult);

            Client second = Connect(2);
            WriteProcessCreation(202, "b.exe", "/opt/b.exe", "b.exe", 1, "init", "/sbin/init", 5);
            ProcessCreationCtx next = second.Next();
            Assert.Equal(202, next.Info.ProcessId);
            second.Service.CompleteProcess(next.Id, false);
            Assert.Equal(next.Id + "\t202\tblocked", Replies(2)[1]);
            second.Disconnect();
        }

        [Fact]
        public void ProcessesStillWaitingWhenTheClientDisconnectsAreAllowed()
        {
            Client client = Connect(2);
            WriteProcessCreation(301, "waits.exe", "/opt/waits.exe", "waits.exe", 1, "init", "/sbin/init", 5);
            ProcessCreationCtx waiting = client.Next();
            // Disconnecting with a verdict outstanding makes the service allow it.
            client.Disconnect();
            Assert.Equal(new[] { waiting.Id + "\t301\tallowed" }, Replies(1));
        }

        [Fact]
        public void AProcessWhoseClientIsGoneIsAllowedAndItsSlotServesTheNext()
        {
            // With one slot, the second reply shows that the slot freed after the failed callback.
            Client gone = Connect(1);
            // Left without Disconnect: under Mono the service's next callback to it throws.
            ((IClientChannel)gone.Service).Abort();
            WriteProcessCreation(401, "first.exe", "/opt/first.exe", "first.exe", 1, "init", "/sbin/init", 5);
            WriteProcessCreation(402, "second.exe", "/opt/second.exe", "second.exe", 1, "init", "/sbin/init", 5);
            string[] replies = Replies(2);
            Assert.Equal(2, replies.Length);
            Assert.EndsWith("\t401\tallowed", replies[0]);
            Assert.EndsWith("\t402\tallowed", replies[1]);
            NewClient().Disconnect();
        }

        [Fact]
        public void DispatcherWaitsWhileEveryWorkerSlotIsBusy()
        {
            var log = new MemoryAppender();
            ((Hierarchy)LogManager.GetRepository()).Root.AddAppender(log);
            try
            {
                Client client = Connect(1);
                // Gives the dispatcher a second with a single slot; the message logged more than
                // once would show it spinning instead of waiting.
                Thread.Sleep(1000);
                client.Disconnect();
                Assert.True(log.GetEvents().Count(e => e.RenderedMessage.StartsWith("We hit max number of worker threads")) <= 1);
            }
            finally
            {
                ((Hierarchy)LogManager.GetRepository()).Root.RemoveAppender(log);
            }
        }

        [Fact]
        public void ConnectFailsWhileTheDriverIsNotLoaded()
        {
            // Without the variable GetInstance throws, and Connect must report false rather than
            // fault the channel.
            Environment.SetEnvironmentVariable(DriverCommunication.PortVariable, null);
            Client client = NewClient();
            Assert.False(client.Service.Connect(2));
            ((IClientChannel)client.Service).Abort();
        }
    }
}
