/*
 * Computes a lowercase hex SHA-256 of a file, first stripping one resolved substring and any
 * invalid path characters from the path. It returns an empty string when the path has no
 * extension, the file is missing, or any exception occurs. FilePathHasInvalidChars decides whether
 * Cleaner runs on the path. Failures are logged through DeveloperLog.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace FenvoTro
{
	public static class Crypto
	{
        //Get the SHA256 processPath's hash
        public static string GetSHA256(string processPath)
        {
            try
            {
                if (processPath.Contains(StringResolver.ih("", 6)))
				{
					processPath = processPath.Replace(StringResolver.ih("", 6), "").TrimEnd(' ');
				}

				if (FilePathHasInvalidChars(processPath))
				{
					processPath = Cleaner(processPath);
				}

				// Both checks must pass, so an existing file whose path has no extension still
				// yields an empty string.
				if (Path.HasExtension(processPath) && File.Exists(processPath))
				{
                    using (var stream = File.OpenRead(processPath))
                    {
                        using (var sha = SHA256.Create())
						{
							//Compute the hash
							var hash = BitConverter.ToString(sha.ComputeHash(new BufferedStream(stream))).Replace(StringResolver.ih("", 2), "").ToLower();
							hash = hash ?? string.Empty;
							if (string.IsNullOrEmpty(hash))
							{
								DeveloperLog.LogError(StringResolver.ih("", 8) + processPath);
							}
							return hash.ToLower();
						}
					}
				}
				//Else return string.Empty
				return string.Empty;
			}
            catch (Exception ex)
            {
                // Exceptions whose message contains this resolved text are not logged, but every
                // exception still returns an empty string.
                if (!ex.Message.Contains(StringResolver.ih("", 5)))
				{
					DeveloperLog.LogError(StringResolver.ih("", 8) + ex.Message + StringResolver.ih("", 1) + ex.StackTrace + Environment.NewLine + StringResolver.ih("", 0) + processPath);
				}

				//return an empty string
				return string.Empty;
			}
		}

		/// <summary>
		/// Checks if the filePath has invalid characters
		/// </summary>
		public static bool FilePathHasInvalidChars(string processPath)
		{
			if (!string.IsNullOrEmpty(processPath))
			{
				// Stops at the first invalid character found; a null or empty path skips this and
				// returns false.
				return processPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0;
			}

			return false;
		}

		/// <summary>
		/// Cleans the up the file path
		/// </summary>
		static string Cleaner(string p)
		{
            for (int i = 0; i < Path.GetInvalidPathChars().Length; i++)
			{
				char invalidPathChar = Path.GetInvalidPathChars()[i];
				
				// Replace removes the character everywhere in the path, not only at its ends.
				p = p.Replace(Convert.ToString(invalidPathChar), "");
			}

			if (p.StartsWith(StringResolver.ih("", 4)))
			{
				// The prefix test and the removed text use different resolved strings, and Replace
				// drops every occurrence, not just the prefix.
				p = p.Replace(StringResolver.ih("", 6), "");
			}
			if (p.StartsWith(StringResolver.ih("", 1)))
			{
				p = p.Replace(StringResolver.ih("", 4), "");
			}

			return p;
		}
	}
}
