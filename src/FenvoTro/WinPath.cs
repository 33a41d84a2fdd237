/*
 * Normalizes Windows path strings into one lowercase form and records whether a path is a network
 * share. The explicit conversion from string does all the work: it strips quotes and the \\?\ and
 * \??\ prefixes, turns UNC\ forms into \\server paths and resolves relative forms. The implicit
 * conversion back to string returns the stored text.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenvoTro
{
    public class WinPath
    {
        private string _Path = null;
        private bool _IsNetworkPath = false;

        private WinPath(string p)
        {
            this._Path = p;
        }

        public bool IsNetworkPath
        {
            get
            {
                return this._IsNetworkPath;
            }
            private set
            {
                this._IsNetworkPath = value;
            }
        }

        public static implicit operator string(WinPath p)
        {
            return p._Path;
        }

        /// <summary>
        /// Returns null after logging when any step throws, for example on a null input or a path
        /// that GetFullPath rejects.
        /// </summary>
        public static explicit operator WinPath(string p)
        {
            WinPath result = null;
            try
            {
                bool isLocalDrive = true;

                p = p.Trim('"');

                // Prefixes are stripped in order, so \\?\UNC\srv\share\f becomes UNC\srv\share\f
                // and then \\srv\share\f below.
                if (p.StartsWith(@"\\?\"))
                {
                    p = p.Substring(@"\\?\".Length);
                }

                if (p.StartsWith(@"\??\"))
                {
                    p = p.Substring(@"\??\".Length);
                }

                if (p.ToUpperInvariant().StartsWith(@"UNC\"))
                {
                    p = @"\\" + p.Substring(@"UNC\".Length);
                    isLocalDrive = false;
                }
                else
                {
                    if (p.StartsWith(@".\"))
                    {
                        // A path starting with .\ resolves against the process's current
                        // directory.
                        p = System.IO.Path.GetFullPath(p);
                    }
                    else
                    {
                        if (p.StartsWith(@"\"))
                        {
                            // A rooted path without a drive gets the system drive, so
                            // \windows\a.exe becomes C:\windows\a.exe when SystemDrive is C:.
                            p = Environment.GetEnvironmentVariable("SystemDrive") + p;
                        }
                        else
                        {
                            if (p.StartsWith("."))
                            {
                                Match match = Regex.Match(p, @"^\.+");
                                if (match.Success)
                                {
                                    string up = @".." + System.IO.Path.DirectorySeparatorChar;
                                    // Other leading dots resolve against the system directory
                                    // instead. For ..\foo there are two dots, so count is 1; the
                                    // first two characters are removed, leaving \foo, and
                                    // C:\Windows\System32\..\ plus \foo collapses to
                                    // C:\Windows\foo.
                                    int count = match.Value.Length - 1;
                                    if (count > 0)
                                    {
                                        string upThisDir = String.Concat(Enumerable.Repeat(up, count));
                                        p = Regex.Replace(p, @"^\.[\.\\/]", "", RegexOptions.IgnoreCase);
                                        p = System.IO.Path.Combine(Environment.SystemDirectory, upThisDir) + p;
                                    }
                                    p = System.IO.Path.GetFullPath(p);
                                }
                            }
                        }
                    }
                    // Forward slashes become backslashes only for local paths; the UNC branch
                    // skips this step.
                    p = Regex.Replace(p, @"/", @"\", RegexOptions.IgnoreCase);
                }
                result = new WinPath(p.ToLowerInvariant()) { IsNetworkPath = !isLocalDrive };
            }
            catch (Exception ex)
            {
                DeveloperLog.LogError(@"Path.Parse: " + ex.Message + @", " + ex.StackTrace);
                result = null;
            }
            return result;
        }

        public override string ToString()
        {
            return this._Path;
        }

    }
}
