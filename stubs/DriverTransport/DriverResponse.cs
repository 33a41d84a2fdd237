// STAND-IN for the kernel filter driver's message: one line of the port (see DriverCommunication.cs).
using System;
using System.Globalization;
using System.IO;

namespace DriverTransport
{
    public class DriverResponse
    {
        private static readonly object repliesLock = new object();
        private readonly string[] fields;
        private readonly string repliesPath;

        internal DriverResponse(UInt64 id, string[] fields, string repliesPath)
        {
            Id = id;
            this.fields = fields;
            this.repliesPath = repliesPath;
        }

        public UInt64 Id { get; private set; }

        public void ReadResponse(out int pid, out string name, out string path, out string cmdLine, out int parentPid, out string parentName, out string parentPath, out long fileSize)
        {
            pid = int.Parse(fields[0], CultureInfo.InvariantCulture);
            name = fields[1];
            path = fields[2];
            cmdLine = fields[3];
            parentPid = int.Parse(fields[4], CultureInfo.InvariantCulture);
            parentName = fields[5];
            parentPath = fields[6];
            fileSize = long.Parse(fields[7], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Appends "id TAB pid TAB allowed|blocked" to the replies file beside the port.
        /// </summary>
        public void ReplyToDriver(bool allowed)
        {
            lock (repliesLock)
            {
                File.AppendAllText(repliesPath, Id + "\t" + fields[0] + "\t" + (allowed ? "allowed" : "blocked") + "\n");
            }
        }
    }
}
