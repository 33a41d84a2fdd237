/*
 * Computes a lowercase hex SHA-256 digest of a file after tidying up its path string, and reports
 * every failure as an empty string instead of throwing. GetSHA256 first normalises the path, using
 * FilePathHasInvalidChars to decide whether characters rejected by Path must be stripped, and
 * hashes only files that have an extension and exist.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace FenvoTro
{
    public static class Crypto
    {
        //--------------------------------------------------------------------------------------------
        //  Get the SHA256 file hash of the specified file
        //--------------------------------------------------------------------------------------------
        public static string GetSHA256(string processPath)
        {
            try
            {
                // Keeps the first character as is, collapses doubled backslashes in the rest and
                // trims trailing spaces, so a path written with doubled separators ends up with
                // single ones.
                if (processPath.Contains(@"\\"))
                    processPath = processPath.Substring(0, 1) + processPath.Substring(1).Replace(@"\\", @"\").TrimEnd(' ');
                if (FilePathHasInvalidChars(processPath))
                {
                    foreach (char c in Path.GetInvalidPathChars())
                    {
                        processPath = processPath.Replace(Convert.ToString(c), "");
                    }
                    // After stripping, a leading double backslash or double slash removes every
                    // occurrence of that pair in the path, not just the leading one.
                    if (processPath.StartsWith(@"\\"))
                        processPath = processPath.Replace(@"\\", "");
                    if (processPath.StartsWith(@"//"))
                        processPath = processPath.Replace(@"//", "");
                }

                if (Path.HasExtension(processPath) && File.Exists(processPath))
                {
                    using (var fileStream = File.OpenRead(processPath))
                    using (var sha256 = SHA256.Create())
                    {
                        // BitConverter puts dashes between the bytes; removing them and
                        // lowercasing gives a 64-character hex string for a 32-byte SHA-256
                        // digest.
                        string fileSHA256 = BitConverter.ToString(sha256.ComputeHash(new BufferedStream(fileStream))).Replace("-", "").ToLower();
                        fileSHA256 = fileSHA256 ?? string.Empty;
                        if (string.IsNullOrEmpty(fileSHA256)) DeveloperLog.LogError("Crypto.GetSHA256() -> fileSHA256 -> Path = " + processPath);
                        return fileSHA256.ToLower();
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Missing-file errors are not logged; a null path also lands here through the
                // Contains call, and every exception yields an empty string, which callers must
                // treat as no hash.
                if (!ex.Message.Contains("Could not find file"))
                    DeveloperLog.LogError("Crypto.GetSHA256() Exception: " + ex.Message + " StackTrace: " + ex.StackTrace + Environment.NewLine + " processPath: " + processPath);
                return string.Empty;
            }
        }

        //--------------------------------------------------------------------------------------------
        //  Check if file path has invalid chars, then return True or False
        //--------------------------------------------------------------------------------------------
        public static bool FilePathHasInvalidChars(string processPath)
        {
            // Null or empty paths count as having no invalid characters.
            return (!string.IsNullOrEmpty(processPath) && processPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0);
        }
    }
}
