/*
 * Checks that SnapShotStorage writes and reads back every process field, including the VT scan
 * date and counts. It also updates and reads one scan result, and removes one item or all of them.
 * The test builds its own database file from SnapShotStorage.CreateTable, so the store starts
 * empty.
 */
using System;
using System.Linq;
using FenvoTro;
using Xunit;

namespace Security.Tests
{
    public class SnapShotStorageTests
    {
        /// <summary>
        /// Every field has a fixed value, and only path, hash, scan result and VT date vary between
        /// items.
        /// </summary>
        private static ProcessItem Item(string path, string hash, int scanResult, DateTime vtScanDate)
        {
            return new ProcessItem(DateTime.Now, "alice", "Allowed", 1, 10u, "tool.exe", path, hash, "Publisher Ltd", "tool.exe -q", 1234ul, 5u,
                "parent.exe", @"c:\parent\parent.exe", 1, 1, scanResult, vtScanDate, 3, 70, 2, 0.25);
        }

        [Fact]
        public void SnapshotStoreKeepsEveryFieldAndItsScanResults()
        {
            string file = TestFiles.NewDatabase("snapshot.dat", SnapShotStorage.CreateTable);
            var store = new SnapShotStorage(file);
            var vtDate = new DateTime(2026, 3, 4, 5, 6, 7);
            ProcessItem first = Item(@"c:\apps\tool.exe", "aa11", 2, vtDate);
            ProcessItem second = Item(@"c:\apps\other.exe", "bb22", 0, vtDate);

            Assert.True(store.AddProcess(first));
            Assert.True(store.AddProcess(second));
            Assert.True(store.DoesProcessExists(first));
            // The same path with another hash is not found, so lookups depend on the hash as well
            // as the path.
            Assert.False(store.DoesProcessExists(Item(@"c:\apps\tool.exe", "cc33", 2, vtDate)));

            var all = store.GetAllProcess();
            Assert.Equal(2, all.Count);
            ProcessItem read = all.Single(p => p.ProcessPath == first.ProcessPath);
            Items.AssertReadBack(first, read);
            Assert.Equal(vtDate, read.VTScanDate);
            Assert.Equal(3, read.VTThreatsDetected);
            Assert.Equal(70, read.VTEngineCount);
            Assert.Equal(2, read.VTFalsePositives);

            // The update is passed a new item with the same path and hash. Its result, 4, is then
            // read back through the original item.
            Assert.Equal(true, store.UpdateScanResult(Item(first.ProcessPath, first.ProcessHash, 4, vtDate)));
            Assert.Equal(4, store.GetScanResult(first));

            // Removing one item leaves the other in place.
            store.RemoveProcess(first);
            Assert.False(store.DoesProcessExists(first));
            Assert.True(store.DoesProcessExists(second));

            store.ClearAll();
            Assert.Empty(store.GetAllProcess());
        }
    }
}
