/*
 * Checks the explicit conversions from strings to WinPath and WinCmd. Paths lose "\\?\" and "\??\"
 * prefixes and quotes, take backslashes for forward slashes and become lower case, with "\??\UNC\"
 * turned into a network share path. Command lines split into a program path and trimmed arguments,
 * or null arguments when there are none.
 */
using FenvoTro;
using Xunit;

namespace Security.Tests
{
    public class WinPathAndCmdTests
    {
        [Fact]
        public void PathsLoseTheirPrefixesAndQuotesAndAreLowerCase()
        {
            // Both prefixes are stripped, and the drive letter and name are lower-cased.
            Assert.Equal(@"c:\windows\notepad.exe", (string)(WinPath)@"\\?\C:\Windows\Notepad.exe");
            Assert.Equal(@"c:\windows\notepad.exe", (string)(WinPath)@"\??\C:\Windows\Notepad.exe");
            Assert.Equal(@"c:\program files\a b\tool.exe", (string)(WinPath)@"""C:\Program Files\A B\Tool.exe""");
            // Forward slashes become backslashes.
            Assert.Equal(@"c:\tools\tool.exe", (string)(WinPath)"C:/Tools/Tool.exe");
            Assert.False(((WinPath)@"C:\Windows\Notepad.exe").IsNetworkPath);

            // "\??\UNC\" becomes a "\\" share path, which IsNetworkPath reports.
            WinPath share = (WinPath)@"\??\UNC\Server\Share\Tool.exe";
            Assert.Equal(@"\\server\share\tool.exe", (string)share);
            Assert.True(share.IsNetworkPath);
        }

        [Fact]
        public void CommandLinesGiveTheirProgramAndTheirArguments()
        {
            // A quoted program keeps its spaces, and everything after the closing quote is the
            // arguments.
            WinCmd quoted = (WinCmd)@"""C:\Program Files\A B\Tool.exe"" -q /x";
            Assert.Equal(@"c:\program files\a b\tool.exe", (string)quoted.Process);
            Assert.Equal("-q /x", quoted.Arguments);

            // Unquoted, the program ends at the first space, and the double space leaves no blank
            // at the start of the arguments.
            WinCmd bare = (WinCmd)@"C:\Windows\Notepad.exe  notes.txt";
            Assert.Equal(@"c:\windows\notepad.exe", (string)bare.Process);
            Assert.Equal("notes.txt", bare.Arguments);

            WinCmd quotedAlone = (WinCmd)@"""C:\Program Files\A B\Tool.exe""";
            Assert.Equal(@"c:\program files\a b\tool.exe", (string)quotedAlone.Process);
            Assert.Null(quotedAlone.Arguments);

            // A bare name with no folder is kept as given.
            WinCmd bareAlone = (WinCmd)"notepad.exe";
            Assert.Equal("notepad.exe", (string)bareAlone.Process);
            Assert.Null(bareAlone.Arguments);

            // ToString gives back the command line as written, with its case and quotes.
            Assert.Equal(@"""C:\Program Files\A B\Tool.exe"" -q /x", quoted.ToString());
        }
    }
}
