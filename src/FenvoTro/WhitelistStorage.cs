/*
 * Keeps a SQLite record of observed processes in one main table, plus side tables of
 * per-application and per-file user marks, all in the database file given to the constructor. Each
 * public method asks Storage.GetConnection for a connection, builds one parameterized command
 * whose table and column names come from Constants, runs it, and disposes command and connection
 * before returning, so no open command outlives a call. Rows have no single key; methods find them
 * by combinations of process path, hash, parent path, name and file size, so one process can own
 * several rows. CreateTable holds the statement for the main table and UpdateDatabaseFiles adds
 * the side tables that the user-mark methods write to. Each method catches only SQLiteException,
 * logs it, and returns false, 0, -1, null or nothing, while other exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace FenvoTro
{
    /// <summary>
    /// Instances hold nothing but the database path, so several can point at the same file; each
    /// method reads only the ProcessItem fields its statement binds.
    /// </summary>
    public class WhitelistStorage
    {
        /// <summary>
        /// Passed to Storage.GetConnection by every method; set once in the constructor and never
        /// changed.
        /// </summary>
        private readonly string _databaseFilePath;

        /// <summary>
        /// No check is made on filePath here; the path is first used when a method asks
        /// Storage.GetConnection for a connection.
        /// </summary>
        public WhitelistStorage(string filePath)
        {
            _databaseFilePath = filePath;
        }

        /// <summary>
        /// Slot {0} is the table name and slots {1} to {23} map one-to-one onto the Constants
        /// arguments in the order listed, so adding a column means adding a placeholder and an
        /// argument at the same position. Because of IF NOT EXISTS, running it against a database
        /// that already has the table changes nothing, and that includes not adding new columns to
        /// an older table. The string is built once by the static initializer, with the invariant
        /// culture.
        /// </summary>
        public static readonly string CreateTable = string.Format(CultureInfo.InvariantCulture,
            "CREATE TABLE IF NOT EXISTS {0} ({1} DATE, {2} STRING, {3} STRING, {4} INTEGER, {5} STRING, {6} STRING, {7} STRING, {8} STRING, {9} STRING, {10} INTEGER, {11} STRING, {12} STRING, {13} INTEGER, {14} INTEGER, {15} INTEGER, {16} DOUBLE, {17} INTEGER, {18} INTEGER, {19} STRING, {20} INTEGER, {21} INTEGER, {22} INTEGER, {23} INTEGER)",
            Constants.WhitelistTableName,
            Constants.WhitelistTableDateColumnName,
            Constants.WhitelistTableActionColumnName,
            Constants.WhitelistTableUserColumnName,
            Constants.WhitelistTableFileTypeColumnName,
            Constants.WhitelistTableProcessNameColumnName,
            Constants.WhitelistTableProcessHashColumnName,
            Constants.WhitelistTableProcessPathColumnName,
            Constants.WhitelistTableProcessPublisherColumnName,
            Constants.WhitelistTableCommandColumnName,
            Constants.WhitelistTableFileSizeColumnName,
            Constants.WhitelistTableParentProcessNameColumnName,
            Constants.WhitelistTableParentProcessPathColumnName,
            Constants.WhitelistTableUserManuallyAllowedColumnName,
            Constants.WhitelistTableUserFalsePositiveColumnName,
            Constants.WhitelistTableScanResultColumnName,
            Constants.WhitelistTableVoodooAiCompositeColumnName,
            Constants.WhitelistTableWhitelistCloudResultColumnName,
            Constants.WhitelistTableFirewallStatusColumnName, 
            Constants.WhitelistTableApplicationName,
            Constants.WhitelistTableWebAppColumnName,
            Constants.WhitelistTableUserWebAppColumnName,
            Constants.WhitelistTableVulnerableAppColumnName,
            Constants.WhitelistTableUserVulnerableAppColumnName);

        /// <summary>
        /// Reports whether at least one row matches the item on all four of process name, process
        /// path, process hash and parent process path; a row differing in any one of them, such as
        /// the same executable started by another parent, counts as absent. Returns false both when
        /// nothing matches and when SQLite throws, so the caller cannot tell the two apart.
        /// </summary>
        public bool DoesProcessExists(ProcessItem item)
        {
            bool doesProcessExist = false;

            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        // SELECT * only tests for a row; no column is read. Key values are bound
                        // as parameters, while table and column names are formatted in, since SQL
                        // parameters cannot stand for identifiers.
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "SELECT * FROM {0} WHERE {1} = @pn AND {2} = @pp AND {3} = @ph AND {4} = @ppp",
                            Constants.WhitelistTableName,
                            Constants.WhitelistTableProcessNameColumnName,
                            Constants.WhitelistTableProcessPathColumnName,
                            Constants.WhitelistTableProcessHashColumnName,
                            Constants.WhitelistTableParentProcessPathColumnName);

                        // Parameters are bound by name through the Storage helpers, so each name
                        // must match its @ token in CommandText exactly, and the order of these
                        // calls does not matter.
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@pn", item.ProcessName);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@pp", item.ProcessPath);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ph", item.ProcessHash);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ppp", item.ParentProcessPath);

                        using (var reader = sqLiteCommand.ExecuteReader())
                        {
                            // Read moves to the first row and returns true if there is one, so the
                            // answer comes without scanning further rows.
                            doesProcessExist = reader.Read();
                        }
                    }
                }               
            }
            catch (SQLiteException ex)
            {
                // The log line joins message and stack trace with CRLF; the exception is not
                // rethrown, and the false below becomes the method's answer.
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                doesProcessExist = false;
            }
            return doesProcessExist;
        }

        /// <summary>
        /// Writes a new hash and file size into every row whose process path equals FilePath,
        /// whatever its name, parent or old hash. Returns true only when exactly one row changed:
        /// with no row for the path it returns false, and with three rows for the path all three
        /// are updated yet the result is still false.
        /// </summary>
        public bool UpdateProcessHash(string FilePath, string FileHash, long Size)
        {
            var result = false;

            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "UPDATE {0} SET {1} = @ph, {2} = @fs WHERE {3} = @fp",
                            Constants.WhitelistTableName,
                            Constants.WhitelistTableProcessHashColumnName,
                            Constants.WhitelistTableFileSizeColumnName,
                            Constants.WhitelistTableProcessPathColumnName);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@fp", FilePath);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ph", FileHash);

                        Storage.SetInt64TypeCommandParameters(sqLiteCommand, "@fs", Size);

                        // ExecuteNonQuery returns the number of rows the UPDATE changed; comparing
                        // it with 1 turns that count into the method's bool.
                        result = sqLiteCommand.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Inserts a new row for the item without looking for an existing one, so two calls for the
        /// same process store two rows; DoesProcessExists is the check that can be made first.
        /// Returns true when the insert reports one affected row, and false otherwise or when
        /// SQLite throws.
        /// </summary>
        public bool AddProcess(ProcessItem item)
        {
            var result = false;

            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        // The column list names every column, so its order need not follow
                        // CreateTable; what must line up is the Nth column here with the Nth @
                        // value in VALUES. For example column {4}, the file size column, pairs
                        // with the fourth value @fs, and column {14}, the cloud result column,
                        // pairs with the fourteenth value @vls.
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "INSERT INTO {0} ({1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}, {14}, {15}, {16}, {17}, {18}, {19}, {20}, {21}, {22}, {23}) VALUES (@dt, @pn, @ph, @fs, @un, @ac, @ft, @pp, @ppn, @ppp, @cm, @usm, @ufp, @vls, @sr, @vac, @wfw, @pub, @an, @wa, @uwa, @va, @uva)",
                            Constants.WhitelistTableName,
                            Constants.WhitelistTableDateColumnName,
                            Constants.WhitelistTableProcessNameColumnName,
                            Constants.WhitelistTableProcessHashColumnName,
                            Constants.WhitelistTableFileSizeColumnName,
                            Constants.WhitelistTableUserColumnName,
                            Constants.WhitelistTableActionColumnName,
                            Constants.WhitelistTableFileTypeColumnName,
                            Constants.WhitelistTableProcessPathColumnName,
                            Constants.WhitelistTableParentProcessNameColumnName,
                            Constants.WhitelistTableParentProcessPathColumnName,
                            Constants.WhitelistTableCommandColumnName,
                            Constants.WhitelistTableUserManuallyAllowedColumnName,
                            Constants.WhitelistTableUserFalsePositiveColumnName,
                            Constants.WhitelistTableWhitelistCloudResultColumnName,
                            Constants.WhitelistTableScanResultColumnName,
                            Constants.WhitelistTableVoodooAiCompositeColumnName,
                            Constants.WhitelistTableFirewallStatusColumnName,
                            Constants.WhitelistTableProcessPublisherColumnName,
                            Constants.WhitelistTableApplicationName,
                            Constants.WhitelistTableWebAppColumnName,
                            Constants.WhitelistTableUserWebAppColumnName,
                            Constants.WhitelistTableVulnerableAppColumnName,
                            Constants.WhitelistTableUserVulnerableAppColumnName);

                        // The row date comes from the local clock at insert time, not from the
                        // item; GetAllProcess reads it back into the item's date.
                        Storage.SetDateTimeTypeCommandParameters(sqLiteCommand, "@dt", DateTime.Now);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@un", item.User);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ac", item.Action);
                        // FileType and the flag fields are bound as 32-bit ints, which matches
                        // GetAllProcess reading them back with GetInt32.
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@ft", item.FileType);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@pn", item.ProcessName);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@pp", item.ProcessPath);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ph", item.ProcessHash);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@pub", item.ProcessPublisher);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@cm", item.CommandLine);
                        // File size is bound as a 64-bit value, the same type GetAllProcess reads
                        // with GetInt64.
                        Storage.SetInt64TypeCommandParameters(sqLiteCommand, "@fs", item.FileSize);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ppn", item.ParentProcessName);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ppp", item.ParentProcessPath);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@usm", item.UserManuallyAllowed);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@ufp", item.UserFalsePositive);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@sr", item.ScanResult);
                        Storage.SetDoubleTypeCommandParameters(sqLiteCommand, "@vac", item.VoodooAiComposite);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@vls", item.WhitelistCloudResult);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@wfw", item.FirewallStatus);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@an", item.ApplicationName);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@wa", item.WebApp);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@uwa", item.UserWebApp);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@va", item.VulnerableApp);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@uva", item.UserVulnerableApp);

                        result = sqLiteCommand.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Looks up the scan result stored for the item's path and hash. With no matching row it
        /// returns -1; with matching rows it returns the last non-null scan result the reader
        /// yields; on a SQLite error it returns 0. So -1 and 0 mean different outcomes here.
        /// </summary>
        public int GetScanResult(ProcessItem item)
        {
            int result = 0;

            try
            {
                // Starts at -1 so that no row, or rows whose scan result is always NULL, stay
                // apart from a stored 0.
                int res = -1;

                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        // Only path and hash select rows here, so rows that share these two values
                        // but differ in name or parent all feed the loop below.
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "SELECT * FROM {0} WHERE {1} = @pp AND {2} = @ph",
                            Constants.WhitelistTableName,
                            Constants.WhitelistTableProcessPathColumnName,
                            Constants.WhitelistTableProcessHashColumnName);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@pp", item.ProcessPath);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ph", item.ProcessHash);

                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@sr", item.ScanResult);

                        using (var reader = sqLiteCommand.ExecuteReader())
                        {
                            // With no ORDER BY, SQLite promises no row order, so when several rows
                            // match, the value kept depends on the order they come back in. For
                            // rows yielding 1, NULL, 2 the result is 2; for rows yielding only
                            // NULL it stays -1.
                            while (reader.Read())
                            {
                                // A NULL scan result leaves res at whatever an earlier row set, so
                                // NULL never overwrites a value already found.
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableScanResultColumnName)))
                                {
                                    res = reader.GetInt32(reader.GetOrdinal(Constants.WhitelistTableScanResultColumnName));
                                }
                            }
                        }

                        result = res;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Overwrites publisher, file size, scan result, composite score, cloud result and firewall
        /// status on the rows that match the item's path and hash. Path and hash are written back
        /// with the same values used to find the rows, so they end unchanged. Returns true only
        /// when exactly one row was updated; zero matches, several matches or a SQLite error give
        /// false, and with zero matches nothing is inserted.
        /// </summary>
        public bool UpdateScanResult(ProcessItem item)
        {
            var result = false;

            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        // {1} and {2} appear in both SET and WHERE, so the same @pp and @ph
                        // parameters serve as both the new value and the match key.
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "UPDATE {0} SET {1} = @pp, {2} = @ph, {3} = @pb, {4} = @fs, {5} = @sr, {6} = @vac, {7} = @vls, {8} = @wfw WHERE {1} = @pp AND {2} = @ph",
                            Constants.WhitelistTableName,
                            Constants.WhitelistTableProcessPathColumnName,
                            Constants.WhitelistTableProcessHashColumnName,
                            Constants.WhitelistTableProcessPublisherColumnName,
                            Constants.WhitelistTableFileSizeColumnName,
                            Constants.WhitelistTableScanResultColumnName,
                            Constants.WhitelistTableVoodooAiCompositeColumnName,
                            Constants.WhitelistTableWhitelistCloudResultColumnName,
                            Constants.WhitelistTableFirewallStatusColumnName);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@pp", item.ProcessPath);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ph", item.ProcessHash);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@pb", item.ProcessPublisher);
                        Storage.SetInt64TypeCommandParameters(sqLiteCommand, "@fs", item.FileSize);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@sr", item.ScanResult);
                        Storage.SetDoubleTypeCommandParameters(sqLiteCommand, "@vac", item.VoodooAiComposite);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@vls", item.WhitelistCloudResult);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@wfw", item.FirewallStatus);

                        result = sqLiteCommand.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Sets cloud result and firewall status on every row with the item's hash and file size,
        /// whatever its path or name, so one call can update several sightings of the same file.
        /// The changed-row count is not returned and a SQLite error is only logged, so the caller
        /// gets no signal either way.
        /// </summary>
        public void UpdateWhitelistCloudScanResultAndFirewallStatus(ProcessItem item)
        {
            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        // Matching on hash together with file size means a row whose stored size
                        // differs from item.FileSize, for example 0 against 1024, is left as it is
                        // even when the hash matches.
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "UPDATE {0} SET {1} = @vls, {2} = @wfw WHERE {3} = @ph AND {4} = @fs",
                            Constants.WhitelistTableName,
                            Constants.WhitelistTableWhitelistCloudResultColumnName,
                            Constants.WhitelistTableFirewallStatusColumnName,
                            Constants.WhitelistTableProcessHashColumnName,
                            Constants.WhitelistTableFileSizeColumnName);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ph", item.ProcessHash);
                        Storage.SetInt64TypeCommandParameters(sqLiteCommand, "@fs", item.FileSize);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@vls", item.WhitelistCloudResult);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@wfw", item.FirewallStatus);

                        sqLiteCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);              
            }
        }

        /// <summary>
        /// Uses the same hash-and-size match across all rows as the method above, but writes only
        /// firewall status and leaves the cloud result as stored. Errors are logged and swallowed,
        /// and nothing is returned.
        /// </summary>
        public void UpdateWhitelistCloudFirewallStatus(ProcessItem item)
        {
            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "UPDATE {0} SET {1} = @wfw WHERE {2} = @ph AND {3} = @fs",
                            Constants.WhitelistTableName,
                            Constants.WhitelistTableFirewallStatusColumnName,
                            Constants.WhitelistTableProcessHashColumnName,
                            Constants.WhitelistTableFileSizeColumnName);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ph", item.ProcessHash);
                        Storage.SetInt64TypeCommandParameters(sqLiteCommand, "@fs", item.FileSize);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@wfw", item.FirewallStatus);

                        sqLiteCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes the item's scan result, composite score and cloud result onto the rows that match
        /// its path and hash. No constant is written here: whatever values the item holds are
        /// stored. Returns true only when exactly one row was updated.
        /// </summary>
        public bool SetScanResultsToMinusOne(ProcessItem item)
        {
            var result = false;

            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        // Placeholders appear out of order, {3} to {5} in SET and {1}, {2} in
                        // WHERE; each still maps to the argument at that index, so {3} is the scan
                        // result column and {1} the path column.
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "UPDATE {0} SET {3} = @sr, {4} = @vac, {5} = @vls WHERE {1} = @pp AND {2} = @ph",
                            Constants.WhitelistTableName,
                            Constants.WhitelistTableProcessPathColumnName,
                            Constants.WhitelistTableProcessHashColumnName,
                            Constants.WhitelistTableScanResultColumnName,
                            Constants.WhitelistTableVoodooAiCompositeColumnName,
                            Constants.WhitelistTableWhitelistCloudResultColumnName);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@pp", item.ProcessPath);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ph", item.ProcessHash);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@sr", item.ScanResult);
                        Storage.SetDoubleTypeCommandParameters(sqLiteCommand, "@vac", item.VoodooAiComposite);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@vls", item.WhitelistCloudResult);

                        result = sqLiteCommand.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Reads every row of the main table into a list of ProcessItem. An empty table gives an
        /// empty list, while a SQLite error gives null, so a caller has to check for null before
        /// iterating. Each column is read by name, and a NULL is replaced by a default: the current
        /// time for the date, an empty string for text, and 0 for numbers.
        /// </summary>
        public List<ProcessItem> GetAllProcess()
        {
            try
            {
                // The list is created inside try, so a failure partway through returns null from
                // the catch rather than the rows gathered so far.
                var processes = new List<ProcessItem>();
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "SELECT * FROM {0}",
                            Constants.WhitelistTableName);

                        using (var reader = sqLiteCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The fallback date is taken per row from the local clock, so a
                                // row stored without a date shows the load time, and two loads of
                                // that row can show different dates.
                                var date = DateTime.Now;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableDateColumnName)))
                                {
                                    date = reader.GetDateTime(reader.GetOrdinal(Constants.WhitelistTableDateColumnName));
                                }

                                string action = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableActionColumnName)))
                                {
                                    action = reader.GetString(reader.GetOrdinal(Constants.WhitelistTableActionColumnName));
                                }

                                string user = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableUserColumnName)))
                                {
                                    user = reader.GetString(reader.GetOrdinal(Constants.WhitelistTableUserColumnName));
                                }

                                int fileType = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableFileTypeColumnName)))
                                {
                                    fileType = reader.GetInt32(reader.GetOrdinal(Constants.WhitelistTableFileTypeColumnName));
                                }

                                string processName = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableProcessNameColumnName)))
                                {
                                    processName = reader.GetString(reader.GetOrdinal(Constants.WhitelistTableProcessNameColumnName));
                                }

                                string hash = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableProcessHashColumnName)))
                                {
                                    hash = reader.GetString(reader.GetOrdinal(Constants.WhitelistTableProcessHashColumnName));
                                }

                                string path = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableProcessPathColumnName)))
                                {
                                    path = reader.GetString(reader.GetOrdinal(Constants.WhitelistTableProcessPathColumnName));
                                }

                                string publisher = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableProcessPublisherColumnName)))
                                {
                                    publisher = reader.GetString(reader.GetOrdinal(Constants.WhitelistTableProcessPublisherColumnName));
                                }

                                string cmd = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableCommandColumnName)))
                                {
                                    cmd = reader.GetString(reader.GetOrdinal(Constants.WhitelistTableCommandColumnName));
                                }

                                // File size is read as 64-bit to match the long used on insert; an
                                // int could not hold sizes above 2,147,483,647 bytes.
                                long fileSize = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableFileSizeColumnName)))
                                {
                                    fileSize = reader.GetInt64(reader.GetOrdinal(Constants.WhitelistTableFileSizeColumnName));
                                }

                                string parentName = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableParentProcessNameColumnName)))
                                {
                                    parentName = reader.GetString(reader.GetOrdinal(Constants.WhitelistTableParentProcessNameColumnName));
                                }

                                string parentPath = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableParentProcessPathColumnName)))
                                {
                                    parentPath = reader.GetString(reader.GetOrdinal(Constants.WhitelistTableParentProcessPathColumnName));
                                }

                                int userManuallyAllowed = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableUserManuallyAllowedColumnName)))
                                {
                                    userManuallyAllowed = reader.GetInt32(reader.GetOrdinal(Constants.WhitelistTableUserManuallyAllowedColumnName));
                                }

                                int userFalsePositive = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableUserFalsePositiveColumnName)))
                                {
                                    userFalsePositive = reader.GetInt32(reader.GetOrdinal(Constants.WhitelistTableUserFalsePositiveColumnName));
                                }

                                int scanResult = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableScanResultColumnName)))
                                {
                                    scanResult = reader.GetInt32(reader.GetOrdinal(Constants.WhitelistTableScanResultColumnName));
                                }

                                // The composite score is the only floating-point column; it is
                                // read with GetDouble to match the DOUBLE column and the double
                                // bound on insert.
                                double voodooAiComposite = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableVoodooAiCompositeColumnName)))
                                {
                                    voodooAiComposite = reader.GetDouble(reader.GetOrdinal(Constants.WhitelistTableVoodooAiCompositeColumnName));
                                }

                                int whitelistCloudResult = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableWhitelistCloudResultColumnName)))
                                {
                                    whitelistCloudResult = reader.GetInt32(reader.GetOrdinal(Constants.WhitelistTableWhitelistCloudResultColumnName));
                                }

                                int firewallStatus = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableFirewallStatusColumnName)))
                                {
                                    firewallStatus = reader.GetInt32(reader.GetOrdinal(Constants.WhitelistTableFirewallStatusColumnName));
                                }

                                string applicationName = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableApplicationName)))
                                {
                                    applicationName = reader.GetString(reader.GetOrdinal(Constants.WhitelistTableApplicationName));
                                }

                                int webApp = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableWebAppColumnName)))
                                {
                                    webApp = reader.GetInt32(reader.GetOrdinal(Constants.WhitelistTableWebAppColumnName));
                                }

                                int userWebApp = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableUserWebAppColumnName)))
                                {
                                    userWebApp = reader.GetInt32(reader.GetOrdinal(Constants.WhitelistTableUserWebAppColumnName));
                                }

                                int vulnerableApp = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableVulnerableAppColumnName)))
                                {
                                    vulnerableApp = reader.GetInt32(reader.GetOrdinal(Constants.WhitelistTableVulnerableAppColumnName));
                                }

                                int userVulnerableApp = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Constants.WhitelistTableUserVulnerableAppColumnName)))
                                {
                                    userVulnerableApp = reader.GetInt32(reader.GetOrdinal(Constants.WhitelistTableUserVulnerableAppColumnName));
                                }

                                // Arguments follow the ProcessItem constructor, not the reading
                                // order above: user comes before action and path before hash. The
                                // two literal 0 arguments fill positions that no column of this
                                // table supplies.
                                processes.Add(new ProcessItem(date, user, action, fileType, 0, processName, path, hash, publisher, cmd, fileSize, 0, parentName, parentPath, userManuallyAllowed, userFalsePositive, scanResult, voodooAiComposite, whitelistCloudResult, firewallStatus, applicationName, webApp, userWebApp, vulnerableApp, userVulnerableApp));
                            }
                        }
                    }
                }

                return processes;
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Loads the whole main table into a DataTable, or returns null when SQLite throws.
        /// Thirteen columns are declared up front, so they come first and keep the types given
        /// here; the adapter appends any further table columns after them.
        /// </summary>
        public DataTable GetAllProcessesTable()
        {
            DataTable whitelistTable = null;

            try
            {

                using (DataTable processesTable = new DataTable())
                {
                    // Only the date column gets an explicit type. Columns.Add with a name alone
                    // creates a string column, so scan result, flags, file type and file size come
                    // back as text here, unlike the typed values GetAllProcess builds.
                    processesTable.Columns.Add(Constants.WhitelistTableDateColumnName, typeof(DateTime));
                    processesTable.Columns.Add(Constants.WhitelistTableActionColumnName);
                    processesTable.Columns.Add(Constants.WhitelistTableUserColumnName);
                    processesTable.Columns.Add(Constants.WhitelistTableScanResultColumnName);
                    processesTable.Columns.Add(Constants.WhitelistTableProcessNameColumnName);
                    processesTable.Columns.Add(Constants.WhitelistTableProcessHashColumnName);
                    processesTable.Columns.Add(Constants.WhitelistTableProcessPathColumnName);
                    processesTable.Columns.Add(Constants.WhitelistTableParentProcessPathColumnName);
                    processesTable.Columns.Add(Constants.WhitelistTableUserFalsePositiveColumnName);
                    processesTable.Columns.Add(Constants.WhitelistTableUserManuallyAllowedColumnName);
                    processesTable.Columns.Add(Constants.WhitelistTableFileTypeColumnName);
                    processesTable.Columns.Add(Constants.WhitelistTableFileSizeColumnName);
                    processesTable.Columns.Add(Constants.WhitelistTableProcessPublisherColumnName);

                    using (var connection = Storage.GetConnection(_databaseFilePath))
                    {
                        using (var sqLiteCommand = new SQLiteCommand(connection))
                        {
                            sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                                "SELECT * FROM {0}",
                                Constants.WhitelistTableName);
                            using (var sqLiteAdapter = new SQLiteDataAdapter(sqLiteCommand))
                            {
                                // Fill matches result columns to existing DataTable columns by
                                // name, fills the declared ones, and by default adds a column for
                                // each name not yet present.
                                sqLiteAdapter.Fill(processesTable);
                            }
                        }

                        whitelistTable = processesTable;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                whitelistTable = null;
            }

            return whitelistTable;
        }

        /// <summary>
        /// Deletes every row with the item's path and hash, however many sightings that covers and
        /// whatever their parent or name. The deleted count is not reported and SQLite errors are
        /// only logged, so a call that removes nothing looks the same as one that removes rows.
        /// </summary>
        public void RemoveProcess(ProcessItem item)
        {
            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "DELETE FROM {0} WHERE {1} = @pp AND {2} = @ph",
                            Constants.WhitelistTableName, 
                            Constants.WhitelistTableProcessPathColumnName,
                            Constants.WhitelistTableProcessHashColumnName);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@pp", item.ProcessPath);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ph", item.ProcessHash);

                        sqLiteCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Creates the tables that are missing from the database
        /// </summary>
        public void UpdateDatabaseFiles()
        {
            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    // One command object serves all five CREATE statements; CommandText is
                    // replaced before each run.
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        // All five checks read this one schema snapshot, taken before any CREATE.
                        // Each table is created only when its name is absent from the snapshot,
                        // and because the statements lack IF NOT EXISTS, this check is what keeps
                        // a second run from failing on a table that already exists.
                        var schema = connection.GetSchema("Tables");
                        // Webapp
                        var tableCount = schema.Select("TABLE_NAME = '" + Constants.WebApp + "'").Length;
                        // Select takes a DataTable filter expression, so the name is quoted as a
                        // string literal; a count of 0 means no table of that name is listed.
                        if (tableCount == 0)
                        {
                            // The WebAppName column name is reused in the user web app table
                            // below, where UpdateUserWebApp matches rows on it.
                            sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "CREATE TABLE {0} ({1} STRING)", Constants.WebApp, Constants.WebAppName);
                            sqLiteCommand.ExecuteNonQuery();
                        }

                        // VulnerableApp
                        tableCount = schema.Select("TABLE_NAME = '" + Constants.VulnerableApp + "'").Length; 
                        if (tableCount == 0)
                        {
                            // Name, version and CVE id columns; the user table below repeats them
                            // and adds an integer flag.
                            sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "CREATE TABLE {0} ({1} STRING, {2} STRING, {3} STRING)", Constants.VulnerableApp, Constants.VulnerableAppName, Constants.VulnerableAppVersion, Constants.VulnerableAppCveId);
                            sqLiteCommand.ExecuteNonQuery();
                        }

                        // User webapp
                        tableCount = schema.Select("TABLE_NAME = '" + Constants.UserWebApp + "'").Length;
                        if (tableCount == 0)
                        {
                            // App name plus the integer flag that UpdateUserWebApp writes. That
                            // method updates by name and inserts when the update does not change
                            // exactly one row.
                            sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "CREATE TABLE {0} ({1} STRING, {2} INTEGER)", Constants.UserWebApp, Constants.WebAppName, Constants.WhitelistTableUserWebAppColumnName);
                            sqLiteCommand.ExecuteNonQuery();
                        }

                        // UserVulnerableApp
                        tableCount = schema.Select("TABLE_NAME = '" + Constants.UserVulnerableApp + "'").Length;
                        if (tableCount == 0)
                        {
                            // UpdateUserVulnerableApp writes only the name and flag columns, so
                            // version and CVE id stay NULL in rows it inserts.
                            sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "CREATE TABLE {0} ({1} STRING, {2} STRING, {3} STRING, {4} INTEGER)", Constants.UserVulnerableApp, Constants.VulnerableAppName, Constants.VulnerableAppVersion, Constants.VulnerableAppCveId, Constants.WhitelistTableUserVulnerableAppColumnName);
                            sqLiteCommand.ExecuteNonQuery();
                        }

                        // UserFalsePositive
                        tableCount = schema.Select("TABLE_NAME = '" + Constants.UserFalsePositive + "'").Length;
                        if (tableCount == 0)
                        {
                            // Hash, size, user and flag columns, the four values
                            // UpdateUserFalsePositive binds.
                            sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "CREATE TABLE {0} ({1} STRING, {2} INTEGER, {3} STRING, {4} INTEGER)", Constants.UserFalsePositive, Constants.UserFalsePositiveHash, Constants.UserFalsePositiveFileSize, Constants.UserFalsePositiveUser, Constants.WhitelistTableUserFalsePositiveColumnName);
                            sqLiteCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                // A failed CREATE jumps here, so the tables after it are not created in that run,
                // and the caller sees no sign of the failure.
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Selects from the local database to report how many processes are in queue for being analyzed on the backend
        /// </summary>
        public Int32 GetAnalyzingItemsCount()
        {
            try
            {
                Int32 result = 0;

                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        // COUNT on the path column counts only rows whose path is not NULL and
                        // whose scan result is exactly 1. With scan results 1, 1, 2 and NULL,
                        // where one of the rows with 1 has a NULL path, the count is 1.
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                           "SELECT COUNT({0}) FROM {1} WHERE {2} = 1",
                            Constants.WhitelistTableProcessPathColumnName,
                            Constants.WhitelistTableName,
                            Constants.WhitelistTableScanResultColumnName);

                        // ExecuteScalar returns SQLite's 64-bit count as an object;
                        // Convert.ToInt32 narrows it to the method's Int32.
                        result = Convert.ToInt32(sqLiteCommand.ExecuteScalar());
                    }
                }

                return result;
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                // A SQLite error returns 0, the same value as an empty count.
                return 0;
            }
        }

        /// <summary>
        /// Selects from the local database to report how many processes are detected to be bad or as a potential threat
        /// </summary>
        public Int32 GetNotSafeItemsCount()
        {
            try
            {
                Int32 result = 0;

                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        // A row counts only when its scan result is 2 and its manually allowed
                        // flag is exactly 0. A row whose flag is NULL fails the = 0 test and is
                        // left out, and so is a row with flag 1 even when its scan result is 2.
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                           "SELECT COUNT({0}) FROM {1} WHERE {2} = 2 AND {3} = 0",
                            Constants.WhitelistTableProcessPathColumnName,
                            Constants.WhitelistTableName,
                            Constants.WhitelistTableScanResultColumnName,
                            Constants.WhitelistTableUserManuallyAllowedColumnName);

                        result = Convert.ToInt32(sqLiteCommand.ExecuteScalar());
                    }
                }

                return result;
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                return 0;
            }
        }

        /// <summary>
        /// Records the user's mark for an application in the user web app table, keyed by
        /// item.ApplicationName. It first tries to update an existing row, and when that does not
        /// change exactly one row it inserts a new one. Returns true when the last statement run
        /// affected one row, and false on a SQLite error.
        /// </summary>
        public bool UpdateUserWebApp(ProcessItem item)
        {
            var result = false;

            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        // Both statements reuse this command and its parameters; only CommandText
                        // is replaced, so @ppn and @uwa, bound once, serve both the UPDATE and the
                        // INSERT.
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "UPDATE {0} SET {1} = @uwa WHERE {2} = @ppn",
                            Constants.UserWebApp,
                            Constants.WhitelistTableUserWebAppColumnName,
                            Constants.WebAppName);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ppn", item.ApplicationName);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@uwa", item.UserWebApp);

                        // The update count decides the branch: 0 means no row for the name yet,
                        // but any count other than 1, such as 2 when the name already has two
                        // rows, also leads to the insert.
                        result = sqLiteCommand.ExecuteNonQuery() == 1;

                        // The first mark of this application
                        if (!result)
                        {
                            // Column {1} is the flag and {2} the name, matching the VALUES order
                            // @uwa then @ppn.
                            sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                                "INSERT INTO {0} ({1}, {2}) VALUES (@uwa, @ppn)",
                                Constants.UserWebApp,
                                Constants.WhitelistTableUserWebAppColumnName,
                                Constants.WebAppName);

                            result = sqLiteCommand.ExecuteNonQuery() == 1;
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Same update-then-insert pattern as UpdateUserWebApp, applied to the user vulnerable app
        /// table. It matches item.ApplicationName against the vulnerable app name column and writes
        /// item.UserVulnerableApp.
        /// </summary>
        public bool UpdateUserVulnerableApp(ProcessItem item)
        {
            var result = false;

            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "UPDATE {0} SET {1} = @uva WHERE {2} = @ppn",
                            Constants.UserVulnerableApp,
                            Constants.WhitelistTableUserVulnerableAppColumnName,
                            Constants.VulnerableAppName);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ppn", item.ApplicationName);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@uva", item.UserVulnerableApp);

                        // As in UpdateUserWebApp, any count other than exactly one, including
                        // zero, falls through to the insert.
                        result = sqLiteCommand.ExecuteNonQuery() == 1;

                        // The first mark of this application
                        if (!result)
                        {
                            // The inserted row carries only flag and name; its version and CVE id
                            // columns are left NULL.
                            sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                                "INSERT INTO {0} ({1}, {2}) VALUES (@uva, @ppn)",
                                Constants.UserVulnerableApp,
                                Constants.WhitelistTableUserVulnerableAppColumnName,
                                Constants.VulnerableAppName);

                            result = sqLiteCommand.ExecuteNonQuery() == 1;
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Stores the user's false positive flag for a file in the user false positive table,
        /// matching on hash alone. On an update, file size and user are overwritten too. When the
        /// update does not change exactly one row, a new row with all four values is inserted.
        /// Returns true when the last statement run affected one row.
        /// </summary>
        public bool UpdateUserFalsePositive(ProcessItem item)
        {
            var result = false;

            try
            {
                using (var connection = Storage.GetConnection(_databaseFilePath))
                {
                    using (var sqLiteCommand = new SQLiteCommand(connection))
                    {
                        // The hash column is both set and matched with @ph, so it never changes. A
                        // file with the same hash but a different size updates the existing row's
                        // size instead of adding a row.
                        sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "UPDATE {0} SET {1} = @ph, {2} = @fs, {3} = @un, {4} = @ufp WHERE {1} = @ph",
                            Constants.UserFalsePositive,
                            Constants.UserFalsePositiveHash,
                            Constants.UserFalsePositiveFileSize,
                            Constants.UserFalsePositiveUser,
                            Constants.WhitelistTableUserFalsePositiveColumnName);

                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@ph", item.ProcessHash);
                        Storage.SetInt64TypeCommandParameters(sqLiteCommand, "@fs", item.FileSize);
                        Storage.SetStringTypeCommandParameters(sqLiteCommand, "@un", item.User);
                        Storage.SetIntTypeCommandParameters(sqLiteCommand, "@ufp", item.UserFalsePositive);

                        result = sqLiteCommand.ExecuteNonQuery() == 1;

                        // The first flag of this file
                        if (!result)
                        {
                            // The parameters stay bound from the UPDATE, so the INSERT stores the
                            // same hash, size, user and flag values.
                            sqLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture,
                                "INSERT INTO {0} ({1}, {2}, {3}, {4}) VALUES (@ph, @fs, @un, @ufp)",
                                Constants.UserFalsePositive,
                                Constants.UserFalsePositiveHash,
                                Constants.UserFalsePositiveFileSize,
                                Constants.UserFalsePositiveUser,
                                Constants.WhitelistTableUserFalsePositiveColumnName);

                            result = sqLiteCommand.ExecuteNonQuery() == 1;
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("ERROR: " + ex.Message + "\r\n" + ex.StackTrace);
                // On a SQLite error from either statement the method returns false, even when the
                // UPDATE before it had already changed rows.
                result = false;
            }

            return result;
        }
    }
}
