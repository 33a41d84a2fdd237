/*
 * Checks that UserLogStorage writes a notification row and reads each value back, both as a
 * ProcessItem and as a raw DataTable row. It also checks that UpdateDatabaseFiles adds the later
 * columns to a log created with the older set, after which new rows can be added and read.
 */
using System;
using System.Data;
using System.Linq;
using FenvoTro;
using Xunit;

namespace Security.Tests
{
    public class UserLogStorageTests
    {
        [Fact]
        public void NotificationLogKeepsEachValueUnderItsOwnColumn()
        {
            // InitializeUserLogFileSchema creates the file and its table at a path that does not
            // exist yet.
            string file = TestFiles.NewPath("userlog.dat");
            Assert.True(Storage.InitializeUserLogFileSchema(file));
            var store = new UserLogStorage(file);
            ProcessItem item = Items.New(@"c:\apps\tool.exe", "aa11");

            Assert.True(store.AddUserLog(item));

            ProcessItem read = Assert.Single(store.GetAllProcess());
            // The whole timestamp must round-trip exactly.
            Assert.Equal(item.TimeStamp, read.TimeStamp);
            Items.AssertReadBack(item, read);
            Assert.Equal(5, read.WhitelistCloudResult);
            Assert.Equal(3, read.FirewallStatus);
            Assert.Equal("Tool", read.ApplicationName);
            Assert.Equal(1, read.UserVulnerableApp);

            // Reads the raw columns by name to show each value sits in its own column. The pairs
            // checked are user and action, parent name and parent path.
            DataRow row = Assert.Single(store.GetUserLogTable().Rows.Cast<DataRow>());
            Assert.Equal("alice", row["UserName"]);
            Assert.Equal("Blocked", row["ActionType"]);
            Assert.Equal("parent.exe", row["ParentProcessName"]);
            Assert.Equal(item.ParentProcessPath, row["ParentProcessPath"]);
            Assert.Equal(item.ProcessPath, row["ProcessPath"]);
        }

        [Fact]
        public void UpdateDatabaseFilesAddsTheLaterColumnsToAnOlderLog()
        {
            // The table has the older columns up to FirewallStatus, and none of the seven that the
            // loop below expects.
            string file = TestFiles.NewDatabase("userlog.dat", "CREATE TABLE UserLog (Id INTEGER PRIMARY KEY AUTOINCREMENT, EventTime DATETIME, ActionType text, UserName text, FileType int, ProcessName text, ProcessPath text, ProcessHash text, Publisher text, CommandLineArguments text, FileSize INT64, ParentProcessPath text, ParentProcessName text, ScanResult int, VoodooAiComposite DOUBLE, WhitelistCloudResult int, FirewallStatus int)");
            var store = new UserLogStorage(file);

            store.UpdateDatabaseFiles();

            using (var connection = Storage.GetConnection(file))
            {
                // GetSchema("Columns") lists the columns of every table, and here the file holds
                // only UserLog.
                var columns = connection.GetSchema("Columns").Rows.Cast<DataRow>().Select(r => (string)r["COLUMN_NAME"]).ToList();
                foreach (string column in new[] { "WebApp", "UserWebApp", "VulnerableApp", "UserVulnerableApp", "UserManuallyAllowed", "UserFalsePositive", "ApplicationName" })
                {
                    Assert.Contains(column, columns);
                }
            }
            // A full item can be stored after the upgrade, and ApplicationName, one of the added
            // columns, reads back.
            Assert.True(store.AddUserLog(Items.New(@"c:\apps\tool.exe", "aa11")));
            Assert.Equal("Tool", Assert.Single(store.GetAllProcess()).ApplicationName);
        }
    }
}
