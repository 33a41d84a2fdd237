/*
 * Checks ProcessTracker in two ways. Tracking a new process adds it to the in-memory list, writes
 * it to the whitelist store and logs one notification, and repeats are ignored. The static checks
 * on extensions, portable executable headers, ignored suffixes and allowlisted process names are
 * also tested. The tracking test creates both schemas before tracking, so the stores
 * ProcessTracker opens exist and start empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenvoTro;
using Xunit;

namespace Security.Tests
{
    public class ProcessTrackerTests
    {
        static ProcessTrackerTests()
        {
            // Before ProcessTracker is first used: it opens its stores where Paths points.
            Paths.Settings = TestFiles.NewPath("settings.dat");
            Paths.UserLog = TestFiles.NewPath("userlog.dat");
        }

        [Fact]
        public void TrackingANewProcessListsItStoresItAndLogsANotificationOnce()
        {
            Assert.True(Storage.InitializeWhitelistFileSchema(Paths.Settings));
            Assert.True(Storage.InitializeUserLogFileSchema(Paths.UserLog));
            // Empties the in-memory list left by any earlier use, so the single-item assertions
            // hold.
            ProcessTracker.ReplaceProcesses(new List<ProcessItem>());
            ProcessItem item = Items.New(@"c:\apps\tool.exe", "aa11");

            ProcessTracker.TrackProcess(item);

            // Assert.Same shows the tracker keeps the object it was given.
            Assert.Same(item, Assert.Single(ProcessTracker.GetProcesses()));
            var whitelist = new WhitelistStorage(Paths.Settings);
            Assert.True(whitelist.DoesProcessExists(item));
            var userLog = new UserLogStorage(Paths.UserLog);
            ProcessItem notification = Assert.Single(userLog.GetAllProcess());
            Assert.Equal("Notification", notification.Action);
            Assert.Equal(Environment.UserName, notification.User);
            Assert.Equal(item.ProcessPath, notification.ProcessPath);
            Assert.Equal(item.ProcessHash, notification.ProcessHash);

            // Once in the tracked list, and once on disk.
            ProcessTracker.TrackProcess(item);
            // After the list is emptied, an equal item with the same path and hash is still not
            // added. The entry on disk alone stops it being tracked again, and nothing more is
            // written.
            ProcessTracker.ReplaceProcesses(new List<ProcessItem>());
            ProcessTracker.TrackProcess(Items.New(@"c:\apps\tool.exe", "aa11"));

            Assert.Empty(ProcessTracker.GetProcesses());
            Assert.Single(whitelist.GetAllProcess());
            Assert.Single(userLog.GetAllProcess());
        }

        /// <summary>
        /// Writes a 512-byte file with only the fields a PE header check reads: "MZ" at the start,
        /// the offset 0x80 stored at 0x3C, and a 16-bit machine value at 0x84. That field sits four
        /// bytes past the offset, and the four bytes at 0x80 stay zero.
        /// </summary>
        private static string WriteFile(string name, ushort machine)
        {
            string path = TestFiles.NewPath(name);
            var bytes = new byte[512];
            bytes[0] = (byte)'M';
            bytes[1] = (byte)'Z';
            BitConverter.GetBytes(0x80).CopyTo(bytes, 0x3C);
            BitConverter.GetBytes(machine).CopyTo(bytes, 0x84);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void ExecutablesAreScannableAndLibrariesOnlyWithAPortableExecutableHeader()
        {
            // The test names two machine values as 32-bit and 64-bit libraries and one as another
            // machine. The upper-case ".DLL" checks that the extension match ignores case.
            string library32 = WriteFile("a32.dll", 0x14c);
            string library64 = WriteFile("a64.DLL", 0x8664);
            string otherMachine = WriteFile("arm.dll", 0xaa64);
            string text = TestFiles.NewPath("text.dll");
            File.WriteAllText(text, "not a program");

            // Executables pass on extension alone, with no file on disk. Libraries need a readable
            // header with an accepted machine value, so the text file and the missing file give
            // false.
            Assert.True(ProcessTracker.HasScannableExtension(@"c:\apps\TOOL.EXE"));
            Assert.True(ProcessTracker.HasScannableExtension(@"c:\apps\screen.scr"));
            Assert.False(ProcessTracker.HasScannableExtension(@"c:\apps\notes.txt"));
            Assert.True(ProcessTracker.HasScannableExtension(library32));
            Assert.True(ProcessTracker.HasScannableExtension(library64));
            Assert.False(ProcessTracker.HasScannableExtension(otherMachine));
            Assert.False(ProcessTracker.HasScannableExtension(text));
            Assert.False(ProcessTracker.HasScannableExtension(TestFiles.NewPath("missing.dll")));

            // A missing file gives false rather than an exception.
            Assert.True(ProcessTracker.IsPortableExecutable(library64));
            Assert.False(ProcessTracker.IsPortableExecutable(text));
            Assert.False(ProcessTracker.IsPortableExecutable(TestFiles.NewPath("missing.exe")));
        }

        [Fact]
        public void IgnoredSuffixesAndProcessNamesMatchWhateverTheirCase()
        {
            // Suffixes match whatever their case, and .exe is not one of them.
            Assert.True(ProcessTracker.HasBlockedSuffix(@"c:\users\a\photo.PNG"));
            Assert.True(ProcessTracker.HasBlockedSuffix(@"c:\users\a\shortcut.lnk"));
            Assert.False(ProcessTracker.HasBlockedSuffix(@"c:\users\a\tool.exe"));

            Assert.True(ProcessTracker.IsWhitelistedProcessName("EXPLORER.EXE"));
            Assert.True(ProcessTracker.IsWhitelistedProcessName("svchost.exe"));
            Assert.False(ProcessTracker.IsWhitelistedProcessName("tool.exe"));
            // The whole file name must match, so the name without ".exe" is not allowlisted.
            Assert.False(ProcessTracker.IsWhitelistedProcessName("svchost"));
        }
    }
}
