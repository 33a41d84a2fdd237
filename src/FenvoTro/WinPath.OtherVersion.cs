/*
 * Normalizes Windows path text into lower case and flags device-namespace paths; a failed
 * conversion, such as from null, is logged and yields null.
 */
using System;
using System.Text.RegularExpressions;

namespace FenvoTro
{
    public class WinPath
    {
        private string _path;
        public bool IsNetworkPath { get; private set; }

        private WinPath(string p)
        {
            _path = p;
        }

        public static implicit operator string(WinPath p)
        {
            return p._path;
        }

        public static explicit operator WinPath(string p)
        {
            try
            {
                bool filepath_f = true;
                p = p.Trim('"');

                // \\?\C:\a.exe and \??\C:\a.exe both become C:\a.exe before the later steps.
                if (p.StartsWith(@"\\?\"))
                {
                    p = p.Substring(@"\\?\".Length);
                }

                if (p.StartsWith(@"\??\"))
                {
                    p = p.Substring(@"\??\".Length);
                }

                // IsNetworkPath ends up true only for paths starting with \Device\ in any case.
                if (p.ToUpperInvariant().StartsWith(@"\DEVICE\"))
                {
                    p = @"\Device\" + p.Substring(@"\Device\".Length);
                    filepath_f = false;
                }

                // Collapses doubled backslashes except at the very start, so \\server\share\\a
                // becomes \\server\share\a.
                p = Regex.Replace(p, @"(?<!^)\\\\", @"\", RegexOptions.IgnoreCase);

                return new WinPath(p.ToLowerInvariant()) { IsNetworkPath = !filepath_f };
            }
            catch (Exception err)
            {
                DeveloperLog.LogError(err.Message + System.Environment.NewLine + err.StackTrace);
                return null;
            }
        }

        public override string ToString()
        {
            return _path;
        }
    }
}
