/*
 * Checks that WhiteListedItems, read once, is a live view. Later adds and resets show through it,
 * order is kept, adding an item already present leaves one copy, and a reset replaces the whole
 * content.
 */
using FenvoTro;
using Xunit;

namespace Security.Tests
{
    public class CurrentDataTests
    {
        [Fact]
        public void AllowlistIsReplacedKeepsNoDuplicatesAndShowsLaterChanges()
        {
            ProcessItem a = Items.New(@"c:\apps\a.exe", "aa11");
            ProcessItem b = Items.New(@"c:\apps\b.exe", "bb22");
            ProcessItem c = Items.New(@"c:\apps\c.exe", "cc33");

            CurrentData.ResetWhiteListItems(new[] { a, b });
            var view = CurrentData.WhiteListedItems;
            Assert.Equal(new[] { a, b }, view);

            CurrentData.AddToWhiteListItems(a);
            CurrentData.AddToWhiteListItems(c);
            Assert.Equal(new[] { a, b, c }, view);

            CurrentData.ResetWhiteListItems(new[] { c });
            Assert.Equal(new[] { c }, view);
        }
    }
}
