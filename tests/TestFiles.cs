using System;
using System.IO;
using Xunit;

// The tests share static state (the firewall's rules, the driver port, the allowlist, Paths).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    internal static class TestFiles
    {
        private static readonly string Folder = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>A path in this run's own folder that no other test uses.</summary>
        public static string NewPath(string name)
        {
            return Path.Combine(Folder, Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + name);
        }
    }
}
