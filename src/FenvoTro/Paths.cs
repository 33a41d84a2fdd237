/*
 * Builds the data-file locations. GetPath picks a base directory from the OS major version, and
 * the settings, user-log and snapshot paths are that directory plus a file name. Each value can
 * also be overwritten through its setter.
 */
using System;

namespace FenvoTro {
    internal sealed class Paths {
        private static string _VSPathForAfterXP = @"C:\ProgramData\BrasaVik\";
        private static string _VSPathForBeforeXP =
                                    @"C:\Documents and Settings\All Users\Application Data\BrasaVik\";

        public static string VSPathForAfterXP {
            get { return _VSPathForAfterXP; }
            set { _VSPathForAfterXP = value; }
        }

        public static string VSPathForBeforeXP {
            get { return _VSPathForBeforeXP; }
            set { _VSPathForBeforeXP = value; }
        }

        public static string GetPath() {
            var myOS = Environment.OSVersion;
            // An OS major version of 5 or lower gets the older All Users path; 6 and above gets
            // the ProgramData path.
            if (myOS.Version.Major > 5) {
                return VSPathForAfterXP;
            }

            return VSPathForBeforeXP;
        }

        /// <summary>
        /// This is computed once during static initialization, which follows textual order, so the
        /// base-path fields above are already set. Changing VSPathForAfterXP or VSPathForBeforeXP
        /// later leaves this path and the two below unchanged.
        /// </summary>
        private static string _Settings = GetPath() + "settings.dat";

        public static string Settings {
            get { return _Settings; }
            set { _Settings = value; }
        }

        private static string _UserLog = GetPath() + "userlog.dat";

        public static string UserLog {
            get { return _UserLog; }
            set { _UserLog = value; }
        }

        private static string _SnapShot = GetPath() + "snapshot.dat";

        public static string SnapShot {
            get { return _SnapShot; }
            set { _SnapShot = value; }
        }
    }
}
