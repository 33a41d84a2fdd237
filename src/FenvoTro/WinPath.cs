using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenvoTro
{
    public class WinPath
    {
        private string _Path = null;
        private bool _IsNetworkDrive = false;

        private WinPath(string p)
        {
            this._Path = p;
        }

        public bool IsNetworkPath
        {
            get
            {
                return this._IsNetworkDrive;
            }
            private set
            {
                this._IsNetworkDrive = value;
            }
        }

        public static implicit operator string(WinPath p)
        {
            return p._Path;
        }

        public static explicit operator WinPath(string p)
        {
            WinPath resultWithParse = null;
            try
            {
                bool resultLocalDrive = true;

                p = p.Trim(new char[] { @""""[0] });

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
                    resultLocalDrive = false;
                }
                else
                {
                    if (p.StartsWith(@".\"))
                    {
                        p = System.IO.Path.GetFullPath(p);
                    }
                    else
                    {
                        if (p.StartsWith(@"\"))
                        {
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
                    p = Regex.Replace(p, @"/", @"\", RegexOptions.IgnoreCase);
                }
                resultWithParse = new WinPath(p.ToLowerInvariant()) { IsNetworkPath = !resultLocalDrive };
            }
            catch (Exception ex)
            {
                DeveloperLog.LogError(@"Path.Parse: " + ex.Message + @", " + ex.StackTrace);
                resultWithParse = null;
            }
            return resultWithParse;
        }

        public override string ToString()
        {
            return this._Path;
        }

    }
}
