/*
 * Keeps a record of processes in one SQLite table, with their path, hash, size, parent, publisher
 * and a set of scan, firewall and user-choice flags. Every public method works alone: it gets a
 * fresh connection from Storage.GetConnection for the stored file path, runs one parameterised SQL
 * statement, and disposes everything before returning. The shared state is the file path, and the
 * column names from Columns, which are used both as SQL column names and as parameter names. The
 * CreateTable statement defines no User or CommandLine column, and UpdateDatabaseFiles is the code
 * here that adds them, along with the web-app and vulnerable-app columns. Only SQLiteException is
 * caught; each method logs it through DeveloperLog and returns a fallback (false, 0 or null) or
 * nothing, while any other exception reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Data.SQLite;
using System.Text;

namespace FenvoTro
{
    /// <summary>
    /// Row-level access to the process list. No connection is held between calls, so any method can
    /// be called on its own, but each call pays for opening a connection.
    /// </summary>
    public class WhitelistStorage
    {
        /// <summary>
        /// The only instance state; each method passes it to Storage.GetConnection.
        /// </summary>
        private readonly string _databaseFilePath;

        /// <summary>
        /// Stores the path without checking it, so a missing or unreadable file shows up only when
        /// a method first asks Storage.GetConnection for a connection.
        /// </summary>
        public WhitelistStorage(string filePath)
        {
            _databaseFilePath = filePath;
        }

        /// <summary>
        /// Builds the table's schema once, when the type is first used, from 24 format arguments:
        /// the table name in {0}, then 23 columns in {1} to {23}. The type of each column is fixed
        /// by its placeholder position in the text, not by the argument list, so reordering the
        /// arguments silently changes types. For example, swapping Hash and Size would make Hash
        /// INTEGER NOT NULL and Size TEXT. ID takes its type from SqLiteDbDataTypes.Integer and is
        /// the primary key. ScanResult, Hash, Publisher, ApplicationName and the last three flag
        /// columns may be NULL, and the rest are NOT NULL.
        /// </summary>
        public static readonly string CreateTable = string.Format(CultureInfo.InvariantCulture,
            "CREATE TABLE IF NOT EXISTS {0} ({1} {2} PRIMARY KEY," +
            "{3} TEXT NOT NULL, {4} TEXT NOT NULL, {5} INTEGER NOT NULL," +
            "{6} TEXT NOT NULL, {7} TEXT NOT NULL," +
            "{8} TEXT, {9} INTEGER NOT NULL, {10} TEXT, {11} TEXT NOT NULL, {12} TEXT NOT NULL," +
            "{13} INTEGER NOT NULL, {14} INTEGER NOT NULL, {15} INTEGER, {16} NUMERIC NOT NULL, " +
            "{17} INTEGER NOT NULL, {18} INTEGER NOT NULL, {19} INTEGER NOT NULL, {20} TEXT, "+
                "{21} INTEGER, {22} INTEGER, {23} INTEGER)",
            Definitions.TableName,
            Columns.ID,
            SqLiteDbDataTypes.Integer.ToString(),
            Columns.AddedAt,
            Columns.Action,
            Columns.FileType,
            Columns.Name,
            Columns.Path,
            Columns.Hash,
            Columns.Size,
            Columns.Publisher,
            Columns.ParentName,
            Columns.ParentPath,
            Columns.UserManuallyAllowed,
            Columns.UserFalsePositive,
            Columns.ScanResult,
            Columns.VoodooAiComposite,
            Columns.WhitelistCloudResult,
            Columns.FirewallStatus,
            Columns.WebApp,
            Columns.ApplicationName,
            Columns.UserWebApp,
            Columns.VulnerableApp,
            Columns.UserVulnerableApp);

        /// <summary>
        /// Reports whether at least one row matches the item on all four of name, path, hash and
        /// parent path; rows that differ in any one of them count as different processes.
        /// </summary>
        public bool DoesProcessExists(ProcessItem item)
        {
            bool ret;

            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // Each placeholder is the column name after @, so every Storage setter
                        // call below has to pass the same Columns constant for the value to bind
                        // to the right condition.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1} = @{1} AND {2} = @{2} AND {3} = @{3} AND {4} = @{4}",
                            Definitions.TableName, Columns.Name, Columns.Path, Columns.Hash, Columns.ParentPath);

                        Storage.SetStringTypeCommandParameters(command, Columns.Name, item.ProcessName);
                        Storage.SetStringTypeCommandParameters(command, Columns.Path, item.ProcessPath);
                        Storage.SetStringTypeCommandParameters(command, Columns.Hash, item.ProcessHash);
                        Storage.SetStringTypeCommandParameters(command, Columns.ParentPath, item.ParentProcessPath);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // Read returns true as soon as a first row exists, so duplicates do
                            // not change the answer and no column is read.
                            ret = reader.Read();
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                // A database error gives the same false as "not found", so callers cannot tell the
                // two apart from the result.
                DeveloperLog.LogError("Database error - DoesProcessExists -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Writes a new hash onto rows found by path and size, leaving every other column alone.
        /// </summary>
        public bool UpdateProcessHash(string FilePath, string FileHash, long Size)
        {
            bool ret;

            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // Path and Size together select the rows; a row whose file size changed
                        // since it was stored is not touched. For example, a row stored with Size
                        // 1024 is not updated by a call passing 2048.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET {1} = @{1} WHERE {2} = @{2} AND {3} = @{3}",
                            Definitions.TableName, Columns.Hash, Columns.Path, Columns.Size);

                        Storage.SetStringTypeCommandParameters(command, Columns.Path, FilePath);
                        Storage.SetStringTypeCommandParameters(command, Columns.Hash, FileHash);
                        Storage.SetInt64TypeCommandParameters(command, Columns.Size, Size);

                        // True only when exactly one row changed. Zero matches gives false, and so
                        // do two rows sharing the path and size, even though both were updated.
                        ret = command.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - UpdateProcessHash -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Writes a full row built from the item, stamping AddedAt at the moment of the call rather
        /// than taking it from the item.
        /// </summary>
        public bool AddProcess(ProcessItem item)
        {
            bool ret;

            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // REPLACE INTO lists 23 columns in {1} to {23} and leaves ID out, so the
                        // database fills ID. The list includes User and CommandLine, which are not
                        // in CreateTable, so the statement needs those columns to exist already,
                        // as UpdateDatabaseFiles adds them. The column order here differs from
                        // CreateTable, which does not matter because values bind by name, not by
                        // position.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "REPLACE INTO {0}" +
                            "({1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}, {14}, {15}, {16}, {17}, {18}, {19}, {20}, {21}, {22}, {23})" +
                            "VALUES(@{1}, @{2}, @{3}, @{4}, @{5}, @{6}, @{7}, @{8}, @{9}, @{10}, @{11}, @{12}, @{13}, @{14}, @{15}, @{16}, @{17}, @{18}, @{19}, @{20}, @{21}, @{22}, @{23})",
                            Definitions.TableName,
                            Columns.AddedAt,
                            Columns.Action,
                            Columns.FileType,
                            Columns.Name,
                            Columns.Path,
                            Columns.Hash,
                            Columns.Publisher,
                            Columns.ParentName,
                            Columns.ParentPath,
                            Columns.Size,
                            Columns.UserManuallyAllowed,
                            Columns.UserFalsePositive,
                            Columns.ScanResult,
                            Columns.VoodooAiComposite,
                            Columns.WhitelistCloudResult,
                            Columns.FirewallStatus,
                            Columns.ApplicationName,
                            Columns.WebApp,
                            Columns.UserWebApp,
                            Columns.VulnerableApp,
                            Columns.UserVulnerableApp,
                            Columns.User,
                            Columns.CommandLine);

                        Storage.db(command, Columns.AddedAt, DateTime.Now);
                        // The setters run in a different order from the column list; each one
                        // binds by column name, so only the name passed to the setter has to
                        // match, not its position.
                        Storage.SetStringTypeCommandParameters(command, Columns.User, item.User);
                        Storage.SetStringTypeCommandParameters(command, Columns.Action, item.Action);
                        Storage.SetIntTypeCommandParameters(command, Columns.FileType, item.FileType);
                        Storage.SetStringTypeCommandParameters(command, Columns.Name, item.ProcessName);
                        Storage.SetStringTypeCommandParameters(command, Columns.Path, item.ProcessPath);
                        Storage.SetStringTypeCommandParameters(command, Columns.Hash, item.ProcessHash);
                        Storage.SetStringTypeCommandParameters(command, Columns.Publisher, item.ProcessPublisher);
                        Storage.SetStringTypeCommandParameters(command, Columns.CommandLine, item.CommandLine);
                        Storage.SetInt64TypeCommandParameters(command, Columns.Size, item.FileSize);
                        Storage.SetStringTypeCommandParameters(command, Columns.ParentName, item.ParentProcessName);
                        Storage.SetStringTypeCommandParameters(command, Columns.ParentPath, item.ParentProcessPath);
                        Storage.SetIntTypeCommandParameters(command, Columns.UserManuallyAllowed, item.UserManuallyAllowed);
                        Storage.SetIntTypeCommandParameters(command, Columns.UserFalsePositive, item.UserFalsePositive);
                        Storage.SetIntTypeCommandParameters(command, Columns.ScanResult, item.ScanResult);
                        Storage.SetDoubleTypeCommandParameters(command, Columns.VoodooAiComposite, item.VoodooAiComposite);
                        Storage.SetIntTypeCommandParameters(command, Columns.WhitelistCloudResult, item.WhitelistCloudResult);
                        Storage.SetIntTypeCommandParameters(command, Columns.FirewallStatus, item.FirewallStatus);
                        Storage.SetStringTypeCommandParameters(command, Columns.ApplicationName, item.ApplicationName);
                        Storage.SetIntTypeCommandParameters(command, Columns.WebApp, item.WebApp);
                        Storage.SetIntTypeCommandParameters(command, Columns.UserWebApp, item.UserWebApp);
                        Storage.SetIntTypeCommandParameters(command, Columns.VulnerableApp, item.VulnerableApp);
                        Storage.SetIntTypeCommandParameters(command, Columns.UserVulnerableApp, item.UserVulnerableApp);

                        // Reports success only when the statement reports exactly one changed row.
                        ret = command.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - AddProcess -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns the stored ScanResult for the item's path and hash: -1 when no row matches or
        /// every match holds NULL, and 0 when the query fails.
        /// </summary>
        public int GetScanResult(ProcessItem item)
        {
            int ret;

            try
            {
                // -1 means "no stored result", so it stays distinct from the 0 returned on a
                // database error.
                int ScanResult = -1;

                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // Only Path and Hash select the row, so a matching file stored under a
                        // different parent or name still supplies its result.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1} = @{1} AND {2} = @{2}", Definitions.TableName, Columns.Path, Columns.Hash);

                        Storage.SetStringTypeCommandParameters(command, Columns.Path, item.ProcessPath);
                        Storage.SetStringTypeCommandParameters(command, Columns.Hash, item.ProcessHash);
                        Storage.SetIntTypeCommandParameters(command, Columns.ScanResult, item.ScanResult);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // Every matching row is read, and each non-NULL value overwrites the
                            // last. For example, with rows holding 2, NULL and 5 in reader order,
                            // the result is 5, and with only NULL rows it stays -1.
                            while (reader.Read())
                            {
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.ScanResult)))
                                {
                                    ScanResult = reader.GetInt32(reader.GetOrdinal(Columns.ScanResult));
                                }
                            }
                        }

                        ret = ScanResult;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - GetScanResult -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                // On error 0 is returned, so a caller that treats 0 as a real scan result cannot
                // tell it from a failed read.
                ret = 0;
            }

            return ret;
        }

        /// <summary>
        /// Refreshes hash, publisher, size and all four scan and firewall values for rows with the
        /// item's path.
        /// </summary>
        public bool UpdateScanResult(ProcessItem item)
        {
            bool ret;

            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // Path alone selects the rows, so every row for that path gets the same
                        // new hash and results, while name, parent and user choices stay as they
                        // were.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET {1} = @{1}, {2} = @{2}, {3} = @{3}, {4} = @{4}, {5} = @{5}, {6} = @{6}, {7} = @{7} WHERE {8} = @{8}",
                            Definitions.TableName, Columns.Hash, Columns.Publisher, Columns.Size, Columns.ScanResult, Columns.VoodooAiComposite, Columns.WhitelistCloudResult, Columns.FirewallStatus, Columns.Path);

                        Storage.SetStringTypeCommandParameters(command, Columns.Path, item.ProcessPath);
                        Storage.SetStringTypeCommandParameters(command, Columns.Hash, item.ProcessHash);
                        Storage.SetStringTypeCommandParameters(command, Columns.Publisher, item.ProcessPublisher);
                        Storage.SetInt64TypeCommandParameters(command, Columns.Size, item.FileSize);
                        Storage.SetIntTypeCommandParameters(command, Columns.ScanResult, item.ScanResult);
                        Storage.SetDoubleTypeCommandParameters(command, Columns.VoodooAiComposite, item.VoodooAiComposite);
                        Storage.SetIntTypeCommandParameters(command, Columns.WhitelistCloudResult, item.WhitelistCloudResult);
                        Storage.SetIntTypeCommandParameters(command, Columns.FirewallStatus, item.FirewallStatus);

                        // As elsewhere, true needs exactly one updated row. Two rows for one path
                        // are both updated, but the method returns false.
                        ret = command.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - UpdateScanResult -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sets the cloud result and firewall status on every row with the item's hash and size,
        /// whatever its path, so copies of the same file in several places change together.
        /// </summary>
        public void UpdateWhitelistCloudScanResultAndFirewallStatus(ProcessItem item)
        {
            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // Hash plus Size select the rows; path and name are not compared.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET {1} = @{1}, {2} = @{2} WHERE {3} = @{3} AND {4} = @{4}",
                            Definitions.TableName, Columns.WhitelistCloudResult, Columns.FirewallStatus, Columns.Hash, Columns.Size);

                        Storage.SetStringTypeCommandParameters(command, Columns.Hash, item.ProcessHash);
                        Storage.SetInt64TypeCommandParameters(command, Columns.Size, item.FileSize);
                        Storage.SetIntTypeCommandParameters(command, Columns.WhitelistCloudResult, item.WhitelistCloudResult);
                        Storage.SetIntTypeCommandParameters(command, Columns.FirewallStatus, item.FirewallStatus);

                        // The number of changed rows is ignored, and a miss is silent, so callers
                        // get no signal that nothing matched.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - UpdateWhitelistIfExists - " + ex.Message + " - Stacktrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Same selection as the method above, but only FirewallStatus is written, and the stored
        /// cloud result is left as it was.
        /// </summary>
        public void UpdateWhitelistCloudFirewallStatus(ProcessItem item)
        {
            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // Selects on hash and size, so every path holding the same file content is
                        // updated.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET {1} = @{1} WHERE {2} = @{2} AND {3} = @{3}",
                            Definitions.TableName, Columns.FirewallStatus, Columns.Hash, Columns.Size);

                        Storage.SetStringTypeCommandParameters(command, Columns.Hash, item.ProcessHash);
                        Storage.SetInt64TypeCommandParameters(command, Columns.Size, item.FileSize);
                        Storage.SetIntTypeCommandParameters(command, Columns.FirewallStatus, item.FirewallStatus);

                        // The changed-row count is discarded, as in the method above.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - UpdateWhitelistIfExists - " + ex.Message + " - Stacktrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Copies the item's ScanResult, VoodooAiComposite and WhitelistCloudResult into rows
        /// matching its hash and path. The values written are whatever the item holds, since the
        /// statement contains no constant.
        /// </summary>
        public bool SetScanResultsToMinusOne(ProcessItem item)
        {
            bool ret;

            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // Placeholders are numbered out of text order: {3} to {5} name the SET
                        // columns and {1} and {2} the WHERE columns. The argument list follows
                        // those numbers, so Hash and Path come first even though they appear last
                        // in the SQL.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET {3} = @{3}, {4} = @{4}, {5} = @{5} WHERE {1} = @{1} AND {2} = @{2}",
                            Definitions.TableName, Columns.Hash, Columns.Path, Columns.ScanResult, Columns.VoodooAiComposite, Columns.WhitelistCloudResult);

                        Storage.SetStringTypeCommandParameters(command, Columns.Path, item.ProcessPath);
                        Storage.SetStringTypeCommandParameters(command, Columns.Hash, item.ProcessHash);
                        Storage.SetIntTypeCommandParameters(command, Columns.ScanResult, item.ScanResult);
                        Storage.SetDoubleTypeCommandParameters(command, Columns.VoodooAiComposite, item.VoodooAiComposite);
                        Storage.SetIntTypeCommandParameters(command, Columns.WhitelistCloudResult, item.WhitelistCloudResult);

                        // True only for exactly one changed row; duplicates sharing hash and path
                        // give false.
                        ret = command.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - SetScanResultsToMinusOne -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Loads every row into a new ProcessItem list. It returns an empty list for an empty table
        /// and null when the query fails, so callers have to check for null before using the list.
        /// </summary>
        public List<ProcessItem> GetAllProcess()
        {
            List<ProcessItem> ret;

            try
            {
                // The list is filled as rows are read and handed back only once the reader is
                // done, so a failure part way through returns null instead of a partial list.
                List<ProcessItem> Processes = new List<ProcessItem>();

                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", Definitions.TableName);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A row whose AddedAt is NULL gets the current local time, so it
                                // looks newly added to the caller.
                                DateTime AddedAt = DateTime.Now;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.AddedAt)))
                                {
                                    // GetDateTime already gives a DateTime, and Convert.ToDateTime
                                    // of a DateTime returns the same value, so the culture
                                    // argument has no effect on it here.
                                    AddedAt = Convert.ToDateTime(reader.GetDateTime(reader.GetOrdinal(Columns.AddedAt)),
                                                                                                       CultureInfo.InvariantCulture.DateTimeFormat);
                                }

                                // Every column is read the same way: a NULL value keeps the
                                // default set just above (empty string, 0 or 0.0), so missing data
                                // never leaves a null in the item.
                                string ParentPath = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.ParentPath)))
                                {
                                    ParentPath = reader.GetString(reader.GetOrdinal(Columns.ParentPath));
                                }

                                string ParentName = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.ParentName)))
                                {
                                    ParentName = reader.GetString(reader.GetOrdinal(Columns.ParentName));
                                }

                                int UserManuallyAllowed = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.UserManuallyAllowed)))
                                {
                                    UserManuallyAllowed = reader.GetInt32(reader.GetOrdinal(Columns.UserManuallyAllowed));
                                }

                                string Filename = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.Name)))
                                {
                                    Filename = reader.GetString(reader.GetOrdinal(Columns.Name));
                                }

                                string FilePath = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.Path)))
                                {
                                    FilePath = reader.GetString(reader.GetOrdinal(Columns.Path));
                                }

                                string FileHash = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.Hash)))
                                {
                                    FileHash = reader.GetString(reader.GetOrdinal(Columns.Hash));
                                }

                                string Publisher = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.Publisher)))
                                {
                                    Publisher = reader.GetString(reader.GetOrdinal(Columns.Publisher));
                                }

                                string Action = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.Action)))
                                {
                                    Action = reader.GetString(reader.GetOrdinal(Columns.Action));
                                }

                                // Size is read as a 64-bit value to match the Int64 setter used on
                                // writes.
                                long FileSize = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.Size)))
                                {
                                    FileSize = reader.GetInt64(reader.GetOrdinal(Columns.Size));
                                }

                                string User = string.Empty;
                                // User and CommandLine are read by name, so GetOrdinal fails on a
                                // table that does not have those columns yet.
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.User)))
                                {
                                    User = reader.GetString(reader.GetOrdinal(Columns.User));
                                }

                                string CommandLine = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.CommandLine)))
                                {
                                    CommandLine = reader.GetString(reader.GetOrdinal(Columns.CommandLine));
                                }

                                int FileType = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.FileType)))
                                {
                                    FileType = reader.GetInt32(reader.GetOrdinal(Columns.FileType));
                                }

                                int UserFalsePositive = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.UserFalsePositive)))
                                {
                                    UserFalsePositive = reader.GetInt32(reader.GetOrdinal(Columns.UserFalsePositive));
                                }

                                int ScanResult = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.ScanResult)))
                                {
                                    ScanResult = reader.GetInt32(reader.GetOrdinal(Columns.ScanResult));
                                }

                                double VoodooAiComposite = 0.0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.VoodooAiComposite)))
                                {
                                    // VoodooAiComposite is declared NUMERIC and read with
                                    // GetDouble, to match the double setter used on writes.
                                    VoodooAiComposite = Convert.ToDouble(reader.GetDouble(reader.GetOrdinal(Columns.VoodooAiComposite)), CultureInfo.InvariantCulture.NumberFormat);
                                }

                                int WhitelistCloudResult = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.WhitelistCloudResult)))
                                {
                                    WhitelistCloudResult = reader.GetInt32(reader.GetOrdinal(Columns.WhitelistCloudResult));
                                }

                                int FirewallStatus = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.FirewallStatus)))
                                {
                                    FirewallStatus = reader.GetInt32(reader.GetOrdinal(Columns.FirewallStatus));
                                }

                                int WebApp = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.WebApp)))
                                {
                                    WebApp = reader.GetInt32(reader.GetOrdinal(Columns.WebApp));
                                }

                                int UserWebApp = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.UserWebApp)))
                                {
                                    UserWebApp = reader.GetInt32(reader.GetOrdinal(Columns.UserWebApp));
                                }

                                string ApplicationName = string.Empty;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.ApplicationName)))
                                {
                                    ApplicationName = reader.GetString(reader.GetOrdinal(Columns.ApplicationName));
                                }

                                // The web-app and vulnerable-app columns may hold NULL because
                                // they were added after rows existed, and those rows read back as
                                // 0.
                                int VulnerableApp = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.VulnerableApp)))
                                {
                                    VulnerableApp = reader.GetInt32(reader.GetOrdinal(Columns.VulnerableApp));
                                }

                                int UserVulnerableApp = 0;
                                if (!reader.IsDBNull(reader.GetOrdinal(Columns.UserVulnerableApp)))
                                {
                                    UserVulnerableApp = reader.GetInt32(reader.GetOrdinal(Columns.UserVulnerableApp));
                                }

                                // Values are passed to ProcessItem by position, so swapping two
                                // arguments of the same type, such as WebApp and UserWebApp, would
                                // still compile and quietly put each value in the other field.
                                Processes.Add(new ProcessItem(AddedAt, ParentPath, ParentName, UserManuallyAllowed, 0, Filename, FilePath, FileHash, Publisher, Action, FileSize, 0, User, CommandLine, FileType, UserFalsePositive, ScanResult, VoodooAiComposite, WhitelistCloudResult, FirewallStatus, ApplicationName, WebApp, UserWebApp, VulnerableApp, UserVulnerableApp));
                            }
                        }
                    }
                    // Set inside the connection's using block, after the reader and command have
                    // been disposed.
                    ret = Processes;
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - GetAllProcess -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                // null here, rather than an empty list, is what marks a failed read.
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// Returns the whole table as a DataTable, with a fixed set of columns declared first and
        /// typed before filling.
        /// </summary>
        public DataTable GetAllProcessesTable()
        {
            DataTable ret;

            try
            {
                using (DataTable dt = new DataTable())
                {
                    // Only AddedAt is given an explicit type; the other declared columns take the
                    // DataTable default type, string, and Fill converts stored values into them.
                    dt.Columns.Add(Columns.AddedAt, typeof(DateTime));
                    dt.Columns.Add(Columns.Name);
                    dt.Columns.Add(Columns.Path);
                    dt.Columns.Add(Columns.Action);
                    dt.Columns.Add(Columns.FileType);
                    dt.Columns.Add(Columns.Publisher);
                    dt.Columns.Add(Columns.UserManuallyAllowed);
                    dt.Columns.Add(Columns.Hash);
                    dt.Columns.Add(Columns.ScanResult);
                    dt.Columns.Add(Columns.ParentName);
                    dt.Columns.Add(Columns.FirewallStatus);
                    dt.Columns.Add(Columns.Size);
                    // Columns not declared above, such as ID or VoodooAiComposite, are added by
                    // Fill from the result set, with types taken from the data.
                    dt.Columns.Add(Columns.ParentPath);

                    using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                    {
                        using (SQLiteCommand command = new SQLiteCommand(conn))
                        {
                            command.CommandText = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", Definitions.TableName);

                            using (SQLiteDataAdapter da = new SQLiteDataAdapter(command))
                            {
                                // Fill adds one DataRow per table row to dt, matching result
                                // columns to the declared ones by name.
                                da.Fill(dt);
                            }
                        }

                        // The table is assigned before the using block around dt ends, which
                        // disposes it on the way out.
                        ret = dt;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - GetAllProcessesTable -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                // null marks a failed query, as in GetAllProcess.
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// Deletes every row with the item's path and hash, whatever its name, parent or flags, and
        /// gives no result either way.
        /// </summary>
        public void RemoveProcess(ProcessItem item)
        {
            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // A row whose stored hash differs, for example after the file changed, is
                        // not deleted by this call.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "DELETE FROM {0} WHERE {1} = @{1} AND {2} = @{2}",
                            Definitions.TableName, Columns.Path, Columns.Hash);

                        Storage.SetStringTypeCommandParameters(command, Columns.Path, item.ProcessPath);
                        Storage.SetStringTypeCommandParameters(command, Columns.Hash, item.ProcessHash);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - RemoveProcess - " + ex.Message + " - Stacktrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Adds any of seven later columns that the schema does not list yet, so it can run again
        /// without failing once they exist.
        /// </summary>
        public void UpdateDatabaseFiles()
        {
            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // The schema is read once before any ALTER, so the checks below all see
                        // the columns as they were at the start.
                        DataTable dataTableColumns = conn.GetSchema("COLUMNS");

                        // A column counts as present when any row of the COLUMNS schema has that
                        // name. The name is placed inside single quotes in the DataTable filter
                        // text.
                        if (dataTableColumns.Select("COLUMN_NAME = '" + Columns.WebApp + "'").Length == 0)
                        {
                            // The new columns are added without NOT NULL, so rows already in the
                            // table hold NULL there, which GetAllProcess turns into 0 or an empty
                            // string.
                            command.CommandText = string.Format(CultureInfo.InvariantCulture, "ALTER TABLE {0} ADD COLUMN {1} INTEGER", MyApplicationInfo.WhitelistTableName, Columns.WebApp);
                            command.ExecuteNonQuery();
                        }

                        if (dataTableColumns.Select("COLUMN_NAME = '" + Columns.ApplicationName + "'").Length == 0)
                        {
                            command.CommandText = string.Format(CultureInfo.InvariantCulture, "ALTER TABLE {0} ADD COLUMN {1} TEXT", MyApplicationInfo.WhitelistTableName, Columns.ApplicationName);
                            command.ExecuteNonQuery();
                        }

                        if (dataTableColumns.Select("COLUMN_NAME = '" + Columns.UserWebApp + "'").Length == 0)
                        {
                            command.CommandText = string.Format(CultureInfo.InvariantCulture, "ALTER TABLE {0} ADD COLUMN {1} INTEGER", MyApplicationInfo.WhitelistTableName, Columns.UserWebApp);
                            command.ExecuteNonQuery();
                        }

                        if (dataTableColumns.Select("COLUMN_NAME = '" + Columns.VulnerableApp + "'").Length == 0)
                        {
                            command.CommandText = string.Format(CultureInfo.InvariantCulture, "ALTER TABLE {0} ADD COLUMN {1} INTEGER", MyApplicationInfo.WhitelistTableName, Columns.VulnerableApp);
                            command.ExecuteNonQuery();
                        }

                        if (dataTableColumns.Select("COLUMN_NAME = '" + Columns.UserVulnerableApp + "'").Length == 0)
                        {
                            command.CommandText = string.Format(CultureInfo.InvariantCulture, "ALTER TABLE {0} ADD COLUMN {1} INTEGER", MyApplicationInfo.WhitelistTableName, Columns.UserVulnerableApp);
                            command.ExecuteNonQuery();
                        }

                        if (dataTableColumns.Select("COLUMN_NAME = '" + Columns.User + "'").Length == 0)
                        {
                            command.CommandText = string.Format(CultureInfo.InvariantCulture, "ALTER TABLE {0} ADD COLUMN {1} TEXT", MyApplicationInfo.WhitelistTableName, Columns.User);
                            command.ExecuteNonQuery();
                        }

                        if (dataTableColumns.Select("COLUMN_NAME = '" + Columns.CommandLine + "'").Length == 0)
                        {
                            command.CommandText = string.Format(CultureInfo.InvariantCulture, "ALTER TABLE {0} ADD COLUMN {1} TEXT", MyApplicationInfo.WhitelistTableName, Columns.CommandLine);
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - UpdateDatabaseFiles -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Counts rows whose FirewallStatus equals MyApplicationInfo.FirewallStatusAnalyzing,
        /// returning 0 on error.
        /// </summary>
        public int GetAnalyzingItemsCount()
        {
            int ret;

            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // The status value is written into the SQL text instead of being bound as
                        // a parameter, so its string form has to be a valid SQL literal.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "select COUNT(*) from {0} WHERE {1} = {2}",
                            Definitions.TableName, Columns.FirewallStatus, MyApplicationInfo.FirewallStatusAnalyzing);

                        // COUNT(*) comes back as a 64-bit value, and Convert.ToInt32 narrows it to
                        // int.
                        ret = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - GetAnalyzingItemsCount -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                ret = 0;
            }

            return ret;
        }

        /// <summary>
        /// Counts rows whose FirewallStatus is neither MyApplicationInfo.FirewallStatusSafe nor
        /// MyApplicationInfo.FirewallStatusAnalyzing, returning 0 on error.
        /// </summary>
        public int GetNotSafeItemsCount()
        {
            int ret;

            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // A NULL FirewallStatus makes both comparisons NULL rather than true in
                        // SQL, so such a row would not be counted; CreateTable declares the column
                        // NOT NULL.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "select COUNT(*) from {0} WHERE {1} <> {2} AND {1} <> {3}",
                            Definitions.TableName, Columns.FirewallStatus, MyApplicationInfo.FirewallStatusSafe, MyApplicationInfo.FirewallStatusAnalyzing);

                        ret = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - GetNotSafeItemsCount -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                ret = 0;
            }

            return ret;
        }

        /// <summary>
        /// Writes the item's UserWebApp to rows with its path, but only where the stored UserWebApp
        /// is already above 0.
        /// </summary>
        public bool UpdateUserWebApp(ProcessItem item)
        {
            bool ret;

            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // The guard means a stored value of 0 or NULL is never replaced. For
                        // example, a row holding 0 is not matched, nothing changes and the method
                        // returns false, while a row holding 1 can be set to any value, 0
                        // included.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET {1} = @{1} WHERE {2} = @{2} AND {1} > 0",
                            Definitions.TableName, Columns.UserWebApp, Columns.Path);

                        Storage.SetStringTypeCommandParameters(command, Columns.Path, item.ProcessPath);
                        Storage.SetIntTypeCommandParameters(command, Columns.UserWebApp, item.UserWebApp);

                        ret = command.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - UpdateUserWebApp -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Same update-if-positive rule as UpdateUserWebApp, applied to UserVulnerableApp.
        /// </summary>
        public bool UpdateUserVulnerableApp(ProcessItem item)
        {
            bool ret;

            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // A row whose UserVulnerableApp is 0 or NULL does not match, so this call
                        // can change an existing positive choice but never set the first one.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET {1} = @{1} WHERE {2} = @{2} AND {1} > 0",
                            Definitions.TableName, Columns.UserVulnerableApp, Columns.Path);

                        Storage.SetStringTypeCommandParameters(command, Columns.Path, item.ProcessPath);
                        Storage.SetIntTypeCommandParameters(command, Columns.UserVulnerableApp, item.UserVulnerableApp);

                        ret = command.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - UpdateUserVulnerableApp -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Records the user's false-positive choice, together with the user who made it, on every
        /// row with the item's hash and size.
        /// </summary>
        public bool UpdateUserFalsePositive(ProcessItem item)
        {
            bool ret;

            try
            {
                using (SQLiteConnection conn = Storage.GetConnection(_databaseFilePath))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        // Both User and UserFalsePositive are overwritten, so the last caller's
                        // user replaces any earlier one on every matching row.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET {1} = @{1}, {2} = @{2} WHERE {3} = @{3} AND {4} = @{4}",
                            Definitions.TableName, Columns.User, Columns.UserFalsePositive, Columns.Hash, Columns.Size);

                        Storage.SetStringTypeCommandParameters(command, Columns.Hash, item.ProcessHash);
                        Storage.SetInt64TypeCommandParameters(command, Columns.Size, item.FileSize);
                        Storage.SetStringTypeCommandParameters(command, Columns.User, item.User);
                        Storage.SetIntTypeCommandParameters(command, Columns.UserFalsePositive, item.UserFalsePositive);

                        // True only when exactly one row changed; the same file stored under two
                        // paths updates both rows but gives false.
                        ret = command.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                DeveloperLog.LogError("Database error - UpdateUserFalsePositive -" + ex.Message + " - Stacktrace: " + ex.StackTrace);
                ret = false;
            }

            return ret;
        }
    }
}
