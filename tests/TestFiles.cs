/*
 * Shared helpers for the tests. TestFiles hands out unique file paths inside one temp folder per
 * run, creates SQLite files from a CREATE statement, hashes files and finds a free loopback port.
 * Items builds a process item with set values and compares the fields that every store reads back.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

// The tests share static state (the firewall's rules, the driver port, the allowlist, Paths).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    internal static class TestFiles
    {
        /// <summary>
        /// Created once, when the class is first used. The random folder name keeps runs apart, and
        /// nothing here deletes it.
        /// </summary>
        private static readonly string Folder = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>A path in this run's own folder that no other test uses.</summary>
        public static string NewPath(string name)
        {
            // The first 8 of the GUID's 32 hex digits, a dash, then the name, for example
            // "3f9a1c07-settings.dat". The extension stays at the end, so extension checks still
            // see it.
            return Path.Combine(Folder, Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + name);
        }

        /// <summary>A new database file holding the table that the statement creates.</summary>
        public static string NewDatabase(string name, string createTable)
        {
            string file = NewPath(name);
            // The connection and the command are both disposed before the path is returned, so the
            // store opens the file anew.
            using (var connection = FenvoTro.Storage.GetConnection(file))
            using (var command = new SQLiteCommand(createTable, connection))
            {
                command.ExecuteNonQuery();
            }
            return file;
        }

        public static string Sha256Hex(string file)
        {
            using (var sha256 = SHA256.Create())
            {
                // BitConverter gives "AB-01-…", which becomes "ab01…": 64 lower-case hex
                // characters for SHA-256.
                return BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
            }
        }

        public static int FreeLoopbackPort()
        {
            // Binds port 0 so the OS assigns a free port, reads the port number, then releases it
            // for the caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

namespace Security.Tests
{
    internal static class Items
    {
        /// <summary>A whitelist item with a distinct value in every field.</summary>
        public static FenvoTro.ProcessItem New(string path, string hash, int scanResult = 1, int manuallyAllowed = 1)
        {
            // Tests read the trailing values back as cloud result 5, firewall status 3,
            // application name "Tool" and 1 in each of the web and vulnerable app flags.
            return new FenvoTro.ProcessItem(new System.DateTime(2026, 5, 6, 7, 8, 9), "alice", "Blocked", 3, 4242, "tool.exe", path, hash, "Publisher Ltd",
                "tool.exe -q", 1234, 7, "parent.exe", @"c:\parent\parent.exe", manuallyAllowed, 1, scanResult, 0.75, 5, 3, "Tool", 1, 1, 1, 1);
        }

        /// <summary>Asserts that a store read back, as they were written, the fields that every store keeps.</summary>
        public static void AssertReadBack(FenvoTro.ProcessItem written, FenvoTro.ProcessItem read)
        {
            Assert.Equal(written.User, read.User);
            Assert.Equal(written.Action, read.Action);
            Assert.Equal(written.FileType, read.FileType);
            Assert.Equal(written.ProcessName, read.ProcessName);
            Assert.Equal(written.ProcessPath, read.ProcessPath);
            Assert.Equal(written.ProcessHash, read.ProcessHash);
            Assert.Equal(written.ProcessPublisher, read.ProcessPublisher);
            // Both sides are cast to string, so the command lines are compared as text.
            Assert.Equal((string)written.CommandLine, (string)read.CommandLine);
            Assert.Equal(written.FileSize, read.FileSize);
            Assert.Equal(written.ParentProcessName, read.ParentProcessName);
            Assert.Equal(written.ParentProcessPath, read.ParentProcessPath);
            Assert.Equal(written.UserManuallyAllowed, read.UserManuallyAllowed);
            Assert.Equal(written.UserFalsePositive, read.UserFalsePositive);
            Assert.Equal(written.ScanResult, read.ScanResult);
            Assert.Equal(written.VoodooAiComposite, read.VoodooAiComposite);
        }
    }
}
