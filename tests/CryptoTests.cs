using System;
using System.IO;
using System.Security.Cryptography;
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
            string expected;
            using (var sha256 = SHA256.Create())
            {
                expected = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
            }

            Assert.Equal(expected, Crypto.GetSHA256(file));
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
