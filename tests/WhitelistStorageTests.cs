/*
 * Checks WhitelistStorage over a settings file: adding, finding and reading back items, scan
 * results and their counts, rehashing, cloud and firewall updates, raw table access and removal.
 * It also checks that the user's marks stay one row each and that UpdateDatabaseFiles adds its
 * tables once and keeps their rows. The last tests show that re-initializing empties the store,
 * and that with no tables each call returns a failure value instead of throwing.
 */
using System.Data;
using System.Linq;
using FenvoTro;
using Xunit;

namespace Security.Tests
{
    public class WhitelistStorageTests
    {
        /// <summary>
        /// Creates the schema at a new path before opening it, so every test starts with empty
        /// tables.
        /// </summary>
        private static WhitelistStorage NewStore(out string file)
        {
            file = TestFiles.NewPath("settings.dat");
            Assert.True(Storage.InitializeWhitelistFileSchema(file));
            return new WhitelistStorage(file);
        }

        /// <summary>
        /// Single throws if the path is missing or repeated, so each read also checks there is
        /// exactly one row for the path.
        /// </summary>
        private static ProcessItem Read(WhitelistStorage store, string path)
        {
            return store.GetAllProcess().Single(p => p.ProcessPath == path);
        }

        [Fact]
        public void WhitelistStoreKeepsEveryFieldAndItsScanResults()
        {
            string file;
            WhitelistStorage store = NewStore(out file);
            ProcessItem analyzing = Items.New(@"c:\apps\tool.exe", "aa11", scanResult: 1);
            // The counts below show scan result 1 counted as analyzing and 2 as not safe.
            ProcessItem notSafe = Items.New(@"c:\apps\bad.exe", "bb22", scanResult: 2, manuallyAllowed: 0);

            Assert.True(store.AddProcess(analyzing));
            Assert.True(store.AddProcess(notSafe));
            Assert.True(store.DoesProcessExists(analyzing));
            Assert.False(store.DoesProcessExists(Items.New(@"c:\apps\tool.exe", "cc33")));

            ProcessItem read = Read(store, analyzing.ProcessPath);
            Items.AssertReadBack(analyzing, read);
            Assert.Equal(5, read.WhitelistCloudResult);
            Assert.Equal(3, read.FirewallStatus);
            Assert.Equal("Tool", read.ApplicationName);
            Assert.Equal(1, read.WebApp);
            Assert.Equal(1, read.UserWebApp);
            Assert.Equal(1, read.VulnerableApp);
            Assert.Equal(1, read.UserVulnerableApp);

            Assert.Equal(1, store.GetScanResult(analyzing));
            // An unknown item gives -1; the last test shows 0 when the table itself is missing.
            Assert.Equal(-1, store.GetScanResult(Items.New(@"c:\apps\unknown.exe", "dd44")));
            Assert.Equal(1, store.GetAnalyzingItemsCount());
            Assert.Equal(1, store.GetNotSafeItemsCount());

            // Moved to 2, the item leaves the analyzing count.
            Assert.True(store.UpdateScanResult(Items.New(analyzing.ProcessPath, "aa11", scanResult: 2)));
            Assert.Equal(2, store.GetScanResult(analyzing));
            Assert.Equal(0, store.GetAnalyzingItemsCount());
            // Reset to -1, the same value an unknown item reports.
            Assert.True(store.SetScanResultsToMinusOne(Items.New(analyzing.ProcessPath, "aa11", scanResult: -1)));
            Assert.Equal(-1, Read(store, analyzing.ProcessPath).ScanResult);

            // The row is found by path, then the new hash and size are stored. An unknown path
            // returns false.
            Assert.True(store.UpdateProcessHash(analyzing.ProcessPath, "ee55", 999));
            ProcessItem rehashed = Read(store, analyzing.ProcessPath);
            Assert.Equal("ee55", rehashed.ProcessHash);
            Assert.Equal(999L, rehashed.FileSize);
            Assert.False(store.UpdateProcessHash(@"c:\apps\unknown.exe", "ff66", 1));

            // The first update writes cloud result 7. The firewall-only update that follows
            // changes just the status, to 1.
            rehashed.WhitelistCloudResult = 7;
            rehashed.FirewallStatus = 2;
            store.UpdateWhitelistCloudScanResultAndFirewallStatus(rehashed);
            Assert.Equal(7, Read(store, analyzing.ProcessPath).WhitelistCloudResult);
            rehashed.FirewallStatus = 1;
            store.UpdateWhitelistCloudFirewallStatus(rehashed);
            Assert.Equal(1, Read(store, analyzing.ProcessPath).FirewallStatus);

            DataTable table = store.GetAllProcessesTable();
            Assert.Equal(2, table.Rows.Count);
            // The row filter embeds the path as a quoted literal; these paths contain no quote
            // mark.
            DataRow row = table.Select(Constants.WhitelistTableProcessPathColumnName + " = '" + notSafe.ProcessPath + "'").Single();
            Assert.Equal("alice", row[Constants.WhitelistTableUserColumnName]);
            Assert.Equal("Blocked", row[Constants.WhitelistTableActionColumnName]);
            Assert.Equal("bb22", row[Constants.WhitelistTableProcessHashColumnName]);

            store.RemoveProcess(notSafe);
            Assert.False(store.DoesProcessExists(notSafe));
            Assert.Single(store.GetAllProcess());

            // A process whose path is not known keeps its name.
            Assert.True(store.AddProcess(Items.New("", "gg77")));
            Assert.Equal("tool.exe", store.GetAllProcess().Single(p => p.ProcessHash == "gg77").ProcessName);
        }

        [Fact]
        public void TheUsersMarksAreKeptOneRowEachAndChangedInPlace()
        {
            string file;
            WhitelistStorage store = NewStore(out file);
            // Creates the tables for the user's marks before the updates write to them.
            store.UpdateDatabaseFiles();
            ProcessItem item = Items.New(@"c:\apps\tool.exe", "aa11");

            // Each mark is written as 1 and then as 0. One row with 0 per table shows the second
            // write changed the row rather than adding one.
            Assert.True(store.UpdateUserWebApp(item));
            Assert.True(store.UpdateUserVulnerableApp(item));
            Assert.True(store.UpdateUserFalsePositive(item));
            item.UserWebApp = 0;
            item.UserVulnerableApp = 0;
            item.UserFalsePositive = 0;
            Assert.True(store.UpdateUserWebApp(item));
            Assert.True(store.UpdateUserVulnerableApp(item));
            Assert.True(store.UpdateUserFalsePositive(item));

            // Web app and vulnerable app marks are keyed by application name ("Tool"). The
            // false-positive mark holds hash, file size 1234 and user.
            Assert.Equal(new[] { "Tool|0" }, Rows(file, "SELECT SoftwareName || '|' || UserWebApp FROM UserWebApp"));
            Assert.Equal(new[] { "Tool|0" }, Rows(file, "SELECT VulnerableAppName || '|' || UserVulnerableApp FROM UserVulnerableApp"));
            Assert.Equal(new[] { "aa11|1234|alice|0" }, Rows(file,
                "SELECT UserFalsePositiveHash || '|' || UserFalsePositiveFileSize || '|' || UserFalsePositiveUser || '|' || UserFalsePositive FROM UserFalsePositive"));
        }

        /// <summary>
        /// Returns column 0 of each row as a string. The selects join columns with '|', so a whole
        /// row compares as one value.
        /// </summary>
        private static string[] Rows(string file, string select)
        {
            using (var connection = Storage.GetConnection(file))
            using (var reader = new System.Data.SQLite.SQLiteCommand(select, connection).ExecuteReader())
            {
                var rows = new System.Collections.Generic.List<string>();
                while (reader.Read())
                {
                    rows.Add(reader.GetString(0));
                }
                return rows.ToArray();
            }
        }

        [Fact]
        public void UpdateDatabaseFilesCreatesItsFiveTablesOnce()
        {
            string file;
            WhitelistStorage store = NewStore(out file);
            // The first call creates the tables. A row is then added so the test can see that the
            // second call neither recreates nor empties WebApp.
            store.UpdateDatabaseFiles();
            using (var connection = Storage.GetConnection(file))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO WebApp (SoftwareName) VALUES (@name)";
                Storage.SetStringTypeCommandParameters(command, "@name", "browser");
                command.ExecuteNonQuery();
            }

            store.UpdateDatabaseFiles();

            using (var connection = Storage.GetConnection(file))
            {
                var tables = connection.GetSchema("Tables").Rows.Cast<DataRow>().Select(r => (string)r["TABLE_NAME"]).OrderBy(n => n);
                // The added tables plus Whitelist from the schema, in name order.
                Assert.Equal(new[] { "UserFalsePositive", "UserVulnerableApp", "UserWebApp", "VulnerableApp", "WebApp", "Whitelist" }, tables);
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT SoftwareName FROM WebApp";
                    Assert.Equal("browser", command.ExecuteScalar());
                }
            }
        }

        [Fact]
        public void InitializingAnExistingFileLeavesAnEmptyStore()
        {
            string file;
            WhitelistStorage store = NewStore(out file);
            Assert.True(store.AddProcess(Items.New(@"c:\apps\tool.exe", "aa11")));

            // Re-initializing an existing file returns true, and the open store then finds no
            // items.
            Assert.True(Storage.InitializeWhitelistFileSchema(file));

            Assert.Empty(store.GetAllProcess());
        }

        [Fact]
        public void StoresAnswerFailureWhereTheirTablesAreMissing()
        {
            string file = TestFiles.NewPath("empty.dat");
            // Opens and closes a connection on a new path, so the stores below find none of their
            // tables.
            Storage.GetConnection(file).Dispose();
            var whitelist = new WhitelistStorage(file);
            ProcessItem item = Items.New(@"c:\apps\tool.exe", "aa11");

            // Each call returns a failure value (false, null or 0) instead of throwing.
            // GetScanResult gives 0 here, not the -1 an unknown item gets.
            Assert.False(whitelist.AddProcess(item));
            Assert.False(whitelist.DoesProcessExists(item));
            Assert.Null(whitelist.GetAllProcess());
            Assert.Equal(0, whitelist.GetScanResult(item));
            Assert.Equal(0, whitelist.GetNotSafeItemsCount());
            var userLog = new UserLogStorage(file);
            Assert.False(userLog.AddUserLog(item));
            Assert.Null(userLog.GetAllProcess());

            // Initializing inside a folder that does not exist returns false.
            Assert.False(Storage.InitializeWhitelistFileSchema(System.IO.Path.Combine(file + ".missing", "settings.dat")));
        }
    }
}
