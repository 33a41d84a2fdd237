// STAND-IN for the kernel filter driver's communication port, which these machines lack.
// The port is a text file named by the environment variable DRIVER_PORT: each line appended
// to it is one process creation (pid, name, path, command line, parent pid, parent name,
// parent path, file size, tab-separated), handed to exactly one WaitForResponse under a new
// Id. The verdicts are appended to the file beside it, DRIVER_PORT + ".replies".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace DriverTransport
{
    public class DriverCommunication : IDisposable
    {
        public const string PortVariable = "DRIVER_PORT";
        private const int PollMilliseconds = 50;

        private static readonly object sync = new object();
        private static DriverCommunication instance;
        /* What has been handed out of each port, across connections. */
        private static readonly Dictionary<string, long> handedOut = new Dictionary<string, long>();
        private static UInt64 lastId;

        private readonly string portPath;
        private readonly ManualResetEvent cancelled = new ManualResetEvent(false);
        private bool closed;

        private DriverCommunication(string portPath)
        {
            this.portPath = Path.GetFullPath(portPath);
        }

        /// <summary>
        /// The one open connection to the driver; a new one once it is disposed.
        /// </summary>
        public static DriverCommunication GetInstance(int threads)
        {
            lock (sync)
            {
                if (instance == null)
                {
                    string port = Environment.GetEnvironmentVariable(PortVariable);
                    if (string.IsNullOrEmpty(port))
                    {
                        throw new DriverCommunicationException("The driver is not loaded: " + PortVariable + " is not set.", unchecked((int)0x80070002));
                    }
                    instance = new DriverCommunication(port);
                }
                return instance;
            }
        }

        /// <summary>
        /// Asks the driver to protect the shell and this service; the stand-in has nothing to protect them from.
        /// </summary>
        public void SendProtectionRequest(Process shell, Process service)
        {
            ThrowIfClosed();
        }

        /// <summary>
        /// Posts a read on the port; the stand-in reads in WaitForResponse.
        /// </summary>
        public void SendRequestMessage()
        {
            ThrowIfClosed();
        }

        /// <summary>
        /// Blocks until the driver reports a process creation; null once the IO is cancelled.
        /// </summary>
        public DriverResponse WaitForResponse()
        {
            do
            {
                lock (sync)
                {
                    if (closed)
                    {
                        return null;
                    }
                    string line = ReadLine();
                    if (line != null)
                    {
                        string[] fields = line.Split('\t');
                        if (fields.Length < 8)
                        {
                            throw new DriverCommunicationException("Malformed process creation: " + line, unchecked((int)0x8007000D));
                        }
                        return new DriverResponse(++lastId, fields, portPath + ".replies");
                    }
                }
            } while (!cancelled.WaitOne(PollMilliseconds));

            return null;
        }

        public void CancelIo()
        {
            cancelled.Set();
        }

        public void Dispose()
        {
            lock (sync)
            {
                closed = true;
                cancelled.Set();
                if (instance == this)
                {
                    instance = null;
                }
            }
        }

        private void ThrowIfClosed()
        {
            if (closed)
            {
                throw new DriverCommunicationException("The driver port is closed.", unchecked((int)0x80070006));
            }
        }

        /* The next whole line of the port not yet handed out, or null. Called under sync. */
        private string ReadLine()
        {
            if (!File.Exists(portPath))
            {
                return null;
            }
            long position;
            handedOut.TryGetValue(portPath, out position);
            using (var stream = new FileStream(portPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(position, SeekOrigin.Begin);
                var bytes = new List<byte>();
                int b;
                while ((b = stream.ReadByte()) != -1)
                {
                    if (b != '\n')
                    {
                        bytes.Add((byte)b);
                        continue;
                    }
                    position = stream.Position;
                    handedOut[portPath] = position;
                    string line = Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
                    if (line.Length > 0)
                    {
                        return line;
                    }
                    bytes.Clear();
                }
            }
            return null;
        }
    }
}
