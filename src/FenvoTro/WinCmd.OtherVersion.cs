/*
 * Wraps raw command line text and splits it on demand into an executable path and its arguments.
 * The first read of Process or Arguments runs Parse, which fills both; the string conversions
 * carry the original text unchanged.
 */
using System;
using System.Text.RegularExpressions;

namespace FenvoTro
{
    public class WinCmd
    {
        private WinPath _process = null;
        private string _args = null;

        private string _cmd = null;

        private WinCmd(string cmd)
        {
            _cmd = cmd;
        }

        public WinPath Process
        {
            get
            {
                if (_cmd == null)
                    return null;

                if (_process == null)
                    Parse();

                return _process;
            }
        }

        public string Arguments
        {
            get
            {
                if (_cmd == null)
                    return null;

                if (_args == null)
                    Parse();

                return _args;
            }
        }

        public static implicit operator string(WinCmd cmd)
        {
            return cmd._cmd;
        }

        public static explicit operator WinCmd(string cmd)
        {
            return new WinCmd(cmd);
        }

        private void Parse()
        {
            try
            {
                // Group 1 is a leading quoted string or the first run of non-spaces, group 2 the
                // rest: "C:\Program Files\a.exe" -x (with the quotes) gives process c:\program
                // files\a.exe and arguments "-x". If nothing matches, as with an empty string,
                // both stay null and Parse reruns on each read.
                var match = Regex.Match(_cmd, @"(^"".*?""|^\S+)(.*)");
                if (!match.Success)
                    return;

                if (match.Groups[1].Success)
                    _process = (WinPath)match.Groups[1].Value.Trim('"');
                if (match.Groups[2].Success)
                    _args = match.Groups[2].Value.Trim();
            }
            catch (Exception err)
            {
                DeveloperLog.LogError(err.Message + System.Environment.NewLine + err.StackTrace);
            }
        }

        public override string ToString()
        {
            return _cmd;
        }
    }
}
