/*
 * Wraps a raw command-line string and splits it on demand into the executable path and the
 * argument text. Conversion from a string only stores the text. The first read of Process or
 * Arguments runs a regex parse and caches the parts, normalizing the executable through WinPath.
 */
using System;
using System.Text.RegularExpressions;

namespace FenvoTro
{
    public class WinCmd
    {
        private WinPath _Process = null;
        private string _Arguments = null;
        private string _Command = null;

        private WinCmd(string cmd)
        {
            this._Command = cmd;
        }

        /// <summary>
        /// Returns null when no command text was given; otherwise the text is parsed on first read.
        /// </summary>
        public WinPath Process
        {
            get
            {
                if (this._Command == null)
                {
                    return null;
                }
                if (this._Process == null)
                {
                    this.Parse();
                }
                return this._Process;
            }
        }

        public string Arguments
        {
            get
            {
                if (this._Command == null)
                {
                    return null;
                }
                if (this._Arguments == null)
                {
                    this.Parse();
                }
                return this._Arguments;
            }
        }


        public static implicit operator string(WinCmd cmd)
        {
            return cmd._Command;
        }

        public static explicit operator WinCmd(string cmd)
        {
            return new WinCmd(cmd);
        }

        private void Parse()
        {
            try
            {
                // The executable is either the text inside a leading pair of quotes, dropping any
                // non-space characters right after the closing quote, or the first run of
                // non-space characters. Everything after the following whitespace becomes the
                // arguments. For example, "c:\a b\x.exe" -v gives c:\a b\x.exe and -v.
                Match match = Regex.Match(this._Command, @"^(?:\s*""(?<process>[^""]+?)""[^\s]*|\s*(?<process>[^\s]+?)(?=\s|$))(\s*(?<args>.+))*$");
                // Empty or all-whitespace text does not match, which leaves both parts null.
                if (!match.Success)
                {
                    return;
                }
                if (match.Groups["process"].Success)
                {
                    this._Process = (WinPath)match.Groups["process"].Value.Trim('"');
                }
                if (match.Groups["args"].Success)
                {
                    this._Arguments = match.Groups["args"].Value.Trim();
                }
            }
            catch (Exception ex)
            {
                DeveloperLog.LogError(@"Cmd.Parse: " + ex.Message + @", " + ex.StackTrace);
            }
        }

        public override string ToString()
        {
            return this._Command;
        }

    }
}
