/*
 * Checks UserLog, a log keyed by SID string. Entries are added and read back for one SID with
 * every field intact. They are stored with DateTime and text column types, and cleared either for
 * one SID or for all.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using FenvoTro;
using Xunit;

namespace Security.Tests
{
    public class UserLogTests
    {
        [Fact]
        public void PerUserLogKeepsAndClearsEachUsersEntries()
        {
            string file = TestFiles.NewDatabase("peruser.dat", UserLog.CreateTable);
            var log = new UserLog(file);
            var when = new DateTime(2026, 7, 8, 9, 10, 11);
            // Two SIDs let the test check that reads and clears for one leave the other untouched.
            const string alice = "S-1-5-21-1001", bob = "S-1-5-21-1002";

            Assert.True(log.AddUserLog(new UserLogItem(when, alice, "Blocked", "tool.exe", @"c:\apps\tool.exe", "aa11")));
            Assert.True(log.AddUserLog(new UserLogItem(when.AddMinutes(1), alice, "Allowed", "other.exe", @"c:\apps\other.exe", "bb22")));
            Assert.True(log.AddUserLog(new UserLogItem(when, bob, "Allowed", "game.exe", @"c:\games\game.exe", "cc33")));

            // Sorted here because the test asserts no order from GetUserLog; the entry one minute
            // later sorts second.
            var alices = log.GetUserLog(alice).OrderBy(i => i.DateTime).ToList();
            Assert.Equal(2, alices.Count);
            UserLogItem first = alices[0];
            Assert.Equal(when, first.DateTime);
            Assert.Equal(alice, first.SID);
            Assert.Equal("Blocked", first.Action);
            Assert.Equal("tool.exe", first.Process);
            Assert.Equal(@"c:\apps\tool.exe", first.Path);
            Assert.Equal("aa11", first.Hash);
            Assert.Equal("other.exe", alices[1].Process);
            using (var connection = Storage.GetConnection(file))
            using (var reader = new SQLiteCommand("SELECT * FROM UserLog", connection).ExecuteReader())
            {
                // Each column is typed as the value it holds.
                Assert.True(reader.Read());
                Assert.IsType<DateTime>(reader["DateTime"]);
                Assert.IsType<string>(reader["SID"]);
            }

            // With a SID, only that user's rows go; with no argument, every row goes.
            log.ClearAll(alice);
            Assert.Empty(log.GetUserLog(alice));
            Assert.Single(log.GetUserLog(bob));

            log.ClearAll();
            Assert.Empty(log.GetUserLog(bob));
        }
    }
}
