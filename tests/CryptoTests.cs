/*
 * Checks Crypto.GetSHA256 against the test helper's SHA-256 hex of a written file. It also checks
 * that a missing file and an existing path with no extension both give an empty string.
 */
using System.IO;
using FenvoTro;
using Xunit;

namespace Security.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void FileHashIsTheLowerCaseSha256HexOfTheFile()
        {
            string file = TestFiles.NewPath("tool.exe");
            File.WriteAllText(file, "the program's bytes");

            Assert.Equal(TestFiles.Sha256Hex(file), Crypto.GetSHA256(file));
        }

        [Fact]
        public void MissingFilesAndPathsWithoutAnExtensionHaveNoHash()
        {
            string noExtension = TestFiles.NewPath("tool");
            File.WriteAllText(noExtension, "bytes");

            Assert.Equal(string.Empty, Crypto.GetSHA256(TestFiles.NewPath("missing.exe")));
            Assert.Equal(string.Empty, Crypto.GetSHA256(noExtension));
        }
    }
}
