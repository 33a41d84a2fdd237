/*
 * Stores process events as rows of a SQLite table named UserLog and reads them back, either as
 * ProcessItem objects or as a DataTable. Every method opens its own connection from the file path
 * given to the constructor, via Storage.GetConnection, and disposes it before returning, so no
 * connection or transaction is shared between calls. AddUserLog writes one ProcessItem through
 * named parameters. GetAllProcess and GetUserLogTable read every row. UpdateDatabaseFiles adds
 * columns that older files may lack, and it has to run before the readers, because they look up
 * those columns by name. Only SQLiteException is caught; it is logged and turned into false or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace FenvoTro
{
    /// <summary>
    /// Holds only a file path, so many instances may point at the same database file; each call
    /// stands alone and keeps no state beyond that path.
    /// </summary>
    public class UserLogStorage
    {
        /// <summary>
        /// Path handed to Storage.GetConnection on every call. It is never checked here, so a bad
        /// path only shows up when a method first tries to connect.
        /// </summary>
        private readonly string db;

        /// <summary>
        /// Schema for a new file. The string.Format call has no arguments, so the text passes
        /// through unchanged as long as it holds no braces. Under SQLite type affinity rules, INT64
        /// gets INTEGER affinity and DOUBLE gets REAL affinity. The table already lists the seven
        /// columns that UpdateDatabaseFiles adds, so on a file created from this text those checks
        /// find the columns and skip every ALTER.
        /// </summary>
        public static readonly string CreateTable =
            string.Format(CultureInfo.InvariantCulture, @"
                create table IF NOT EXISTS UserLog (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EventTime  DATETIME,
                    ActionType text,
                    UserName     text,
                    FileType   int, 
                    ProcessName text,
                    ProcessPath text,
                    ProcessHash text,
                    Publisher text,
                    CommandLineArguments text,
                    FileSize INT64,
                    ParentProcessPath text,
                    ParentProcessName text,
                    UserManuallyAllowed int,
                    UserFalsePositive int,
                    ScanResult int,
                    VoodooAiComposite DOUBLE,
                    WhitelistCloudResult int,
                    FirewallStatus int,
                    ApplicationName text,
                    WebApp int,
                    UserWebApp int,
                    VulnerableApp int,
                    UserVulnerableApp int);");

        /// <summary>
        /// Stores the path only. Nothing touches the database until a method is called.
        /// </summary>
        public UserLogStorage(string filePath)
        {
            db = filePath;
        }


        /// <summary>
        /// Inserts one ProcessItem as one row and reports whether exactly one row was written. A
        /// SQLiteException is logged and reported as false rather than thrown.
        /// </summary>
        public bool AddUserLog(ProcessItem item)
        {
            try
            {
                // A fresh connection is used for each insert and disposed when the block ends, so
                // a caller writing many items opens a connection for each item.
                using (SQLiteConnection connect = Storage.GetConnection(db))
                {
                    using (SQLiteCommand command = new SQLiteCommand(connect))
                    {
                        // Id is left out of the column list, so SQLite's AUTOINCREMENT assigns it.
                        // The values are bound as parameters, not spliced into the SQL text, so
                        // quotes or other SQL characters in paths or command lines are stored as
                        // literal text.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, @"INSERT INTO UserLog(
                                                                EventTime,
                                                                ActionType,
                                                                UserName,
                                                                FileType,
                                                                ProcessName,
                                                                ProcessPath,
                                                                ProcessHash,
                                                                Publisher,
                                                                CommandLineArguments,
                                                                FileSize,
                                                                ParentProcessPath,
                                                                ParentProcessName,
                                                                UserManuallyAllowed,
                                                                UserFalsePositive,
                                                                ScanResult,
                                                                VoodooAiComposite,
                                                                WhitelistCloudResult,
                                                                FirewallStatus,
                                                                ApplicationName,
                                                                WebApp,
                                                                UserWebApp,
                                                                VulnerableApp,
                                                                UserVulnerableApp) 
                                                                VALUES (
                                                                @EventTime,
                                                                @ActionType,
                                                                @UserName,
                                                                @FileType,
                                                                @ProcessName,
                                                                @ProcessPath,
                                                                @ProcessHash,
                                                                @Publisher,
                                                                @CommandLineArguments,
                                                                @FileSize,
                                                                @ParentProcessPath,
                                                                @ParentProcessName,
                                                                @UserManuallyAllowed,
                                                                @UserFalsePositive,
                                                                @ScanResult,
                                                                @VoodooAiComposite,
                                                                @WhitelistCloudResult,
                                                                @FirewallStatus,
                                                                @ApplicationName,
                                                                @WebApp,
                                                                @UserWebApp,
                                                                @VulnerableApp,
                                                                @UserVulnerableApp)");

                        // Each value is bound through a typed Storage helper. The parameter names
                        // must match the @ placeholders in the INSERT text exactly.
                        // ProcessPublisher goes to the Publisher column and CommandLine goes to
                        // CommandLineArguments, so the property names do not always match the
                        // column names.
                        Storage.SetDateTimeTypeCommandParameters(command, "@EventTime", item.TimeStamp);
                        Storage.SetStringTypeCommandParameters(command, "@ActionType", item.Action);
                        Storage.SetStringTypeCommandParameters(command, "@UserName", item.User);
                        Storage.SetIntTypeCommandParameters(command, "@FileType", item.FileType);
                        Storage.SetStringTypeCommandParameters(command, "@ProcessName", item.ProcessName);
                        Storage.SetStringTypeCommandParameters(command, "@ProcessPath", item.ProcessPath);
                        Storage.SetStringTypeCommandParameters(command, "@ProcessHash", item.ProcessHash);
                        Storage.SetStringTypeCommandParameters(command, "@Publisher", item.ProcessPublisher);
                        Storage.SetStringTypeCommandParameters(command, "@CommandLineArguments", item.CommandLine);
                        Storage.SetInt64TypeCommandParameters(command, "@FileSize", item.FileSize);
                        Storage.SetStringTypeCommandParameters(command, "@ParentProcessPath", item.ParentProcessPath);
                        Storage.SetStringTypeCommandParameters(command, "@ParentProcessName", item.ParentProcessName);
                        Storage.SetIntTypeCommandParameters(command, "@UserManuallyAllowed", item.UserManuallyAllowed);
                        Storage.SetIntTypeCommandParameters(command, "@UserFalsePositive", item.UserFalsePositive);
                        Storage.SetIntTypeCommandParameters(command, "@ScanResult", item.ScanResult);
                        Storage.SetDoubleTypeCommandParameters(command, "@VoodooAiComposite", item.VoodooAiComposite);
                        Storage.SetIntTypeCommandParameters(command, "@WhitelistCloudResult", item.WhitelistCloudResult);
                        Storage.SetIntTypeCommandParameters(command, "@FirewallStatus", item.FirewallStatus);
                        Storage.SetStringTypeCommandParameters(command, "@ApplicationName", item.ApplicationName);
                        Storage.SetIntTypeCommandParameters(command, "@WebApp", item.WebApp);
                        Storage.SetIntTypeCommandParameters(command, "@UserWebApp", item.UserWebApp);
                        Storage.SetIntTypeCommandParameters(command, "@VulnerableApp", item.VulnerableApp);
                        Storage.SetIntTypeCommandParameters(command, "@UserVulnerableApp", item.UserVulnerableApp);
                        // ExecuteNonQuery returns the number of rows affected. A single-row INSERT
                        // that succeeds gives 1 and so returns true; any other count returns false
                        // without logging.
                        return command.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (SQLiteException e)
            {
                // Only SQLite failures end up here. Any other exception, such as one thrown from a
                // ProcessItem property getter or from Storage, passes on to the caller.
                DeveloperLog.LogError("AddUserLog - Exception: " + e.Message + Environment.NewLine + e.StackTrace);
            }

            // This is reached only after the catch has run, so a false from here always comes with
            // a log entry, unlike a false from the row-count check above.
            return false;
        }

        /// <summary>
        /// Reads every row of UserLog in the order SQLite returns it and builds a ProcessItem for
        /// each row. A NULL column becomes a default value instead of an error. Returns null on a
        /// SQLite failure.
        /// </summary>
        public IList<ProcessItem> GetAllProcess()
        {
            try
            {
                // The list is filled inside the reader loop and returned only once the reader,
                // command and connection have all been disposed. A table with no rows gives an
                // empty list, not null.
                IList<ProcessItem> returnValue = new List<ProcessItem>();
                using (SQLiteConnection connect = Storage.GetConnection(db))
                using (SQLiteCommand command = new SQLiteCommand(connect))
                {
                    // SELECT * returns columns in table order, but every read below goes by column
                    // name through GetOrdinal, so order does not matter. Every name looked up
                    // below has to exist as a column, which is why UpdateDatabaseFiles must
                    // already have run on an older file.
                    command.CommandText = string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM UserLog");
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL EventTime is replaced by the clock at the moment of reading.
                            // Such a row therefore shows a different time on every call, rather
                            // than the time it was logged.
                            var eventTime = DateTime.Now;
                            if (!reader.IsDBNull(reader.GetOrdinal("EventTime")))
                            {
                                eventTime = reader.GetDateTime(reader.GetOrdinal("EventTime"));
                            }

                            // Each field below follows the same pattern: an empty string or zero
                            // by default, overwritten only when the column is not NULL. Columns
                            // added later by ALTER TABLE are NULL in rows that existed before the
                            // change, so those rows read back as 0 or an empty string.
                            var actionType = string.Empty;
                            if (!reader.IsDBNull(reader.GetOrdinal("ActionType")))
                            {
                                actionType = reader.GetString(reader.GetOrdinal("ActionType"));
                            }

                            var userName = string.Empty;
                            if (!reader.IsDBNull(reader.GetOrdinal("UserName")))
                            {
                                userName = reader.GetString(reader.GetOrdinal("UserName"));
                            }

                            var fileType = 0;
                            if (!reader.IsDBNull(reader.GetOrdinal("FileType")))
                            {
                                // FileType is read with GetInt32 because it was declared int. A
                                // value stored in the column that is not an integer would fail
                                // here instead of falling back to 0.
                                fileType = reader.GetInt32(reader.GetOrdinal("FileType"));
                            }

                            var processName = string.Empty;
                            if (!reader.IsDBNull(reader.GetOrdinal("ProcessName")))
                            {
                                processName = reader.GetString(reader.GetOrdinal("ProcessName"));
                            }

                            var processPath = string.Empty;
                            if (!reader.IsDBNull(reader.GetOrdinal("ProcessPath")))
                            {
                                processPath = reader.GetString(reader.GetOrdinal("ProcessPath"));
                            }

                            var processHash = string.Empty;
                            if (!reader.IsDBNull(reader.GetOrdinal("ProcessHash")))
                            {
                                processHash = reader.GetString(reader.GetOrdinal("ProcessHash"));
                            }

                            var publisher = string.Empty;
                            if (!reader.IsDBNull(reader.GetOrdinal("Publisher")))
                            {
                                publisher = reader.GetString(reader.GetOrdinal("Publisher"));
                            }

                            var arguments = string.Empty;
                            if (!reader.IsDBNull(reader.GetOrdinal("CommandLineArguments")))
                            {
                                arguments = reader.GetString(reader.GetOrdinal("CommandLineArguments"));
                            }

                            // FileSize is read as a 64-bit value to match the INT64 column, so
                            // sizes above the Int32 range, such as 5,000,000,000, come back
                            // intact.
                            var fileSize = 0L;
                            if (!reader.IsDBNull(reader.GetOrdinal("FileSize")))
                            {
                                fileSize = reader.GetInt64(reader.GetOrdinal("FileSize"));
                            }

                            var parentPath = string.Empty;
                            if (!reader.IsDBNull(reader.GetOrdinal("ParentProcessPath")))
                            {
                                parentPath = reader.GetString(reader.GetOrdinal("ParentProcessPath"));
                            }

                            var parentName = string.Empty;
                            if (!reader.IsDBNull(reader.GetOrdinal("ParentProcessName")))
                            {
                                parentName = reader.GetString(reader.GetOrdinal("ParentProcessName"));
                            }

                            var manuallyAllowed = 0;
                            if (!reader.IsDBNull(reader.GetOrdinal("UserManuallyAllowed")))
                            {
                                manuallyAllowed = reader.GetInt32(reader.GetOrdinal("UserManuallyAllowed"));
                            }

                            var falsePositive = 0;
                            if (!reader.IsDBNull(reader.GetOrdinal("UserFalsePositive")))
                            {
                                falsePositive = reader.GetInt32(reader.GetOrdinal("UserFalsePositive"));
                            }

                            var scanResult = 0;
                            if (!reader.IsDBNull(reader.GetOrdinal("ScanResult")))
                            {
                                scanResult = reader.GetInt32(reader.GetOrdinal("ScanResult"));
                            }

                            // VoodooAiComposite uses GetDouble and defaults to 0.0. A stored 0.0
                            // and a NULL therefore look the same to the caller.
                            var voodooAiComposite = 0.0;
                            if (!reader.IsDBNull(reader.GetOrdinal("VoodooAiComposite")))
                            {
                                voodooAiComposite = reader.GetDouble(reader.GetOrdinal("VoodooAiComposite"));
                            }

                            var whiteListResult = 0;
                            if (!reader.IsDBNull(reader.GetOrdinal("WhitelistCloudResult")))
                            {
                                whiteListResult = reader.GetInt32(reader.GetOrdinal("WhitelistCloudResult"));
                            }

                            var firewallStatus = 0;
                            if (!reader.IsDBNull(reader.GetOrdinal("FirewallStatus")))
                            {
                                firewallStatus = reader.GetInt32(reader.GetOrdinal("FirewallStatus"));
                            }

                            var appName = string.Empty;
                            if (!reader.IsDBNull(reader.GetOrdinal("ApplicationName")))
                            {
                                appName = reader.GetString(reader.GetOrdinal("ApplicationName"));
                            }

                            var webApp = 0;
                            if (!reader.IsDBNull(reader.GetOrdinal("WebApp")))
                            {
                                webApp = reader.GetInt32(reader.GetOrdinal("WebApp"));
                            }

                            var userApp = 0;
                            if (!reader.IsDBNull(reader.GetOrdinal("UserWebApp")))
                            {
                                userApp = reader.GetInt32(reader.GetOrdinal("UserWebApp"));
                            }

                            var vulnerableApp = 0;
                            if (!reader.IsDBNull(reader.GetOrdinal("VulnerableApp")))
                            {
                                vulnerableApp = reader.GetInt32(reader.GetOrdinal("VulnerableApp"));
                            }

                            var userVulnerableApp = 0;
                            if (!reader.IsDBNull(reader.GetOrdinal("UserVulnerableApp")))
                            {
                                userVulnerableApp = reader.GetInt32(reader.GetOrdinal("UserVulnerableApp"));
                            }

                            // The argument order differs from the column order. The user name
                            // comes before the action type, the parent name comes before the
                            // parent path, and two positions receive a literal 0 instead of any
                            // stored value.
                            returnValue.Add(new ProcessItem(eventTime, userName, actionType, fileType, 0, processName, processPath, processHash, publisher, arguments, fileSize, 0, parentName, parentPath, manuallyAllowed, falsePositive, scanResult, voodooAiComposite, whiteListResult, firewallStatus, appName, webApp, userApp, vulnerableApp, userVulnerableApp));
                        }
                    }
                }
                return returnValue;
            }
            catch (SQLiteException e)
            {
                // The log text says GetAllUserLog, not GetAllProcess, so search for that string
                // when tracing this method in the log.
                DeveloperLog.LogError("GetAllUserLog - Exception: " + e.Message + Environment.NewLine + e.StackTrace);
            }

            // A SQLite failure gives null, while an empty table gives an empty list, so callers
            // must check for null before they enumerate.
            return null;
        }

        /// <summary>
        /// Loads the whole UserLog table into a DataTable. Thirteen columns are declared up front
        /// and fixed in position, and the columns returned by the query are matched to them by
        /// name. Returns null on a SQLite failure.
        /// </summary>
        public DataTable GetUserLogTable()
        {
            try
            {
                using (DataTable returnValue = new DataTable())
                {
                    // Only EventTime gets an explicit type. The other columns added without a type
                    // default to string, so FileType, FileSize and UserManuallyAllowed hold their
                    // numbers as text in this table.
                    returnValue.Columns.Add("EventTime", typeof(DateTime));
                    returnValue.Columns.Add("ActionType");
                    returnValue.Columns.Add("UserName");
                    returnValue.Columns.Add("FileType");
                    returnValue.Columns.Add("ProcessName");
                    returnValue.Columns.Add("ProcessPath");
                    returnValue.Columns.Add("ProcessHash");
                    returnValue.Columns.Add("Publisher");
                    returnValue.Columns.Add("CommandLineArguments");
                    returnValue.Columns.Add("FileSize");
                    returnValue.Columns.Add("ParentProcessPath");
                    returnValue.Columns.Add("ParentProcessName");
                    returnValue.Columns.Add("UserManuallyAllowed");
                    // The connection and command are opened only after the columns are set up, so
                    // the column layout is the same whether or not the file has rows.
                    using (SQLiteConnection connect = Storage.GetConnection(db))
                    using (SQLiteCommand command = new SQLiteCommand(connect))
                    {
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM UserLog");
                        using (SQLiteDataAdapter reader = new SQLiteDataAdapter(command))
                        {
                            // Fill matches query columns to the declared columns by name. Columns
                            // that are not declared, such as Id, ScanResult and WebApp, are
                            // appended after UserManuallyAllowed with types taken from the reader,
                            // under the default MissingSchemaAction.Add. For example, Id ends up
                            // as the fourteenth column, not the first.
                            reader.Fill(returnValue);
                        }
                    }
                    return returnValue;
                }
            }
            catch (SQLiteException e)
            {
                DeveloperLog.LogError("GetUserLogTable - Exception: " + e.Message + Environment.NewLine + e.StackTrace);
            }

            // Reached only after a logged SQLiteException. A table with no rows still returns a
            // DataTable with its columns but no rows.
            return null;
        }

        /// <summary>
        /// Brings an existing file up to the current schema by adding each of seven columns only
        /// when no column of that name is found. This lets it run on every start without error.
        /// Rows that existed before a column was added hold NULL in it.
        /// </summary>
        public void UpdateDatabaseFiles()
        {
            try
            {
                using (SQLiteConnection connect = Storage.GetConnection(db))
                using (SQLiteCommand command = new SQLiteCommand(connect))
                {
                    // The column list is fetched once, before any ALTER. The checks below all read
                    // this one snapshot, which is enough here because each name is tested only
                    // once in this call.
                    DataTable columns = connect.GetSchema("Columns");
                    // DataTable.Select applies a filter expression to the schema rows. An empty
                    // result means no column of that name was reported, which triggers the ALTER.
                    if (columns.Select("COLUMN_NAME = 'WebApp'").Length == 0)
                    {
                        // ADD COLUMN with no default leaves every existing row NULL for the new
                        // column. GetAllProcess turns that NULL into 0.
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, @"ALTER TABLE UserLog ADD COLUMN WebApp int");
                        command.ExecuteNonQuery();
                    }

                    if (columns.Select("COLUMN_NAME = 'UserWebApp'").Length == 0)
                    {
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, @"ALTER TABLE UserLog ADD COLUMN UserWebApp int");
                        command.ExecuteNonQuery();
                    }

                    if (columns.Select("COLUMN_NAME = 'VulnerableApp'").Length == 0)
                    {
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, @"ALTER TABLE UserLog ADD COLUMN VulnerableApp int");
                        command.ExecuteNonQuery();
                    }

                    if (columns.Select("COLUMN_NAME = 'UserVulnerableApp'").Length == 0)
                    {
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, @"ALTER TABLE UserLog ADD COLUMN UserVulnerableApp int");
                        command.ExecuteNonQuery();
                    }

                    // UserManuallyAllowed and UserFalsePositive are also added only when missing.
                    // The INSERT in AddUserLog names them, so it needs them present.
                    if (columns.Select("COLUMN_NAME = 'UserManuallyAllowed'").Length == 0)
                    {
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, @"ALTER TABLE UserLog ADD COLUMN UserManuallyAllowed int");
                        command.ExecuteNonQuery();
                    }

                    if (columns.Select("COLUMN_NAME = 'UserFalsePositive'").Length == 0)
                    {
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, @"ALTER TABLE UserLog ADD COLUMN UserFalsePositive int");
                        command.ExecuteNonQuery();
                    }

                    // ApplicationName is the only column added here as text. Rows written before
                    // it existed read back with an empty application name.
                    if (columns.Select("COLUMN_NAME = 'ApplicationName'").Length == 0)
                    {
                        command.CommandText = string.Format(CultureInfo.InvariantCulture, @"ALTER TABLE UserLog ADD COLUMN ApplicationName text");
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException e)
            {
                // All seven ALTERs share one try block, so a failure in one skips the ones after
                // it. The next run adds the skipped columns, because each check looks again at the
                // schema at that time.
                DeveloperLog.LogError("UpdateDatabaseFiles - Exception: " + e.Message + Environment.NewLine + e.StackTrace);
            }
        }
    }
}
