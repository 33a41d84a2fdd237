/*
 * String constants for the whitelist store. The WhitelistTable group gives the table name and each
 * column's name, and the later groups are further keys for web apps, vulnerable apps and user
 * false positives. Because they are const, the values are copied into every calling assembly at
 * compile time, so a changed value only reaches callers once they are rebuilt.
 */
using System;

namespace FenvoTro
{
    /// <summary>
    /// Table and column names of the whitelist store.
    /// </summary>
    public static class Constants
    {
        public const string WhitelistTableName = "Whitelist";
        public const string WhitelistTableDateColumnName = "Date";
        public const string WhitelistTableActionColumnName = "Action";
        public const string WhitelistTableUserColumnName = "User";
        public const string WhitelistTableFileTypeColumnName = "FileType";
        public const string WhitelistTableProcessNameColumnName = "ProcessName";
        public const string WhitelistTableProcessHashColumnName = "ProcessHash";
        public const string WhitelistTableProcessPathColumnName = "ProcessPath";
        public const string WhitelistTableProcessPublisherColumnName = "ProcessPublisher";
        public const string WhitelistTableCommandColumnName = "Command";
        public const string WhitelistTableFileSizeColumnName = "FileSize";
        public const string WhitelistTableParentProcessNameColumnName = "ParentProcessName";
        public const string WhitelistTableParentProcessPathColumnName = "ParentProcessPath";
        public const string WhitelistTableUserManuallyAllowedColumnName = "UserManuallyAllowed";
        public const string WhitelistTableUserFalsePositiveColumnName = "UserFalsePositive";
        public const string WhitelistTableScanResultColumnName = "ScanResult";
        public const string WhitelistTableVoodooAiCompositeColumnName = "VoodooAiComposite";
        public const string WhitelistTableWhitelistCloudResultColumnName = "WhitelistCloudResult";
        public const string WhitelistTableFirewallStatusColumnName = "FirewallStatus";
        /// <summary>
        /// This holds a column name like its neighbours, though its name lacks the ColumnName
        /// suffix.
        /// </summary>
        public const string WhitelistTableApplicationName = "ApplicationName";
        public const string WhitelistTableWebAppColumnName = "WebApp";
        public const string WhitelistTableUserWebAppColumnName = "UserWebApp";
        public const string WhitelistTableVulnerableAppColumnName = "VulnerableApp";
        public const string WhitelistTableUserVulnerableAppColumnName = "UserVulnerableApp";

        /// <summary>
        /// WebApp and UserWebApp repeat the text of the WebApp and UserWebApp column names above,
        /// so changing one side alone makes them differ.
        /// </summary>
        public const string WebApp = "WebApp";
        public const string UserWebApp = "UserWebApp";
        /// <summary>
        /// Its value is SoftwareName, not the text of its own name, so search for the value when
        /// tracing its use.
        /// </summary>
        public const string WebAppName = "SoftwareName";

        /// <summary>
        /// VulnerableApp and UserVulnerableApp likewise repeat the column names above.
        /// </summary>
        public const string VulnerableApp = "VulnerableApp";
        public const string UserVulnerableApp = "UserVulnerableApp";
        public const string VulnerableAppName = "VulnerableAppName";
        public const string VulnerableAppVersion = "VulnerableAppVersion";
        public const string VulnerableAppCveId = "VulnerableAppCveId";

        /// <summary>
        /// This repeats the UserFalsePositive column name; the three after it have values of their
        /// own.
        /// </summary>
        public const string UserFalsePositive = "UserFalsePositive";
        public const string UserFalsePositiveHash = "UserFalsePositiveHash";
        public const string UserFalsePositiveFileSize = "UserFalsePositiveFileSize";
        public const string UserFalsePositiveUser = "UserFalsePositiveUser";
    }
}
