/*
 * Writes and reads a process activity log kept in a SQLite file whose path is given when the
 * object is built. Each public method opens its own connection through Storage.GetConnection and
 * disposes it before returning, so calls share no connection or command. AddUserLog binds one
 * ProcessItem's fields as command parameters. GetAllProcess rebuilds ProcessItem objects from
 * every row the query returns, GetUserLogTable loads rows into a DataTable, and
 * UpdateDatabaseFiles runs schema statements only where a schema lookup finds no match. Every
 * method catches only SQLiteException, logs its message and stack trace, and reports failure
 * through its return value instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace FenvoTro
{
    /// <summary>
    /// Holds only the file path, so one instance can be used for many calls, and each call
    /// reconnects from scratch.
    /// </summary>
    public class UserLogStorage
    {
        /// <summary>
        /// Set once in the constructor and passed unchanged to Storage.GetConnection by every
        /// method; nothing else in the class keeps state between calls.
        /// </summary>
        readonly string _filePath;
        /// <summary>
        /// The path is not checked here, so a null or unusable value goes unnoticed until a method
        /// first opens a connection.
        /// </summary>
        public UserLogStorage(string filePath) => _filePath = filePath;
        /// <summary>
        /// Built once when the type is first used, by formatting the resolved template with the
        /// resolved parts in order under the invariant culture, so the result does not depend on
        /// the machine's locale. A change to the part list must keep the template's placeholder
        /// indexes in step with it.
        /// </summary>
        public static readonly string CreateTable = string.Format(CultureInfo.InvariantCulture, StringResolver.ih("", 0),
            StringResolver.ih("", 7),
            StringResolver.ih("", 4),
            StringResolver.ih("", 5),
            StringResolver.ih("", 7),
            StringResolver.ih("", 2),
            StringResolver.ih("", 2),
            StringResolver.ih("", 5),
            StringResolver.ih("", 3),
            StringResolver.ih("", 8),
            StringResolver.ih("", 3),
            StringResolver.ih("", 4),
            StringResolver.ih("", 1),
            StringResolver.ih("", 6),
            StringResolver.ih("", 5),
            StringResolver.ih("", 0),
            StringResolver.ih("", 1),
            StringResolver.ih("", 7),
            StringResolver.ih("", 5),
            StringResolver.ih("", 3),
            StringResolver.ih("", 7),
            StringResolver.ih("", 8),
            StringResolver.ih("", 0),
            StringResolver.ih("", 1),
            StringResolver.ih("", 0));
        /// <summary>
        /// Returns true only when the insert command reports exactly one affected row. Zero rows,
        /// or any other count, gives false even though no exception was raised. A SQLiteException
        /// is logged and also gives false. Any other exception type, such as a null item, is not
        /// caught and reaches the caller.
        /// </summary>
        public bool AddUserLog(ProcessItem item)
        {
            bool isAdded = false;
            try
            {
                // Both the connection and the command are disposed when the block ends, whether
                // the insert succeeds or throws.
                using (var con = Storage.GetConnection(_filePath))
                using (var cmd = new SQLiteCommand(con))
                {
                    // The command text and the parameter names bound below must agree, because
                    // each setter call adds one named value that the text refers to. Renaming a
                    // parameter on one side only breaks the insert.
                    cmd.CommandText = string.Format(CultureInfo.InvariantCulture, StringResolver.ih("", 3),
                        StringResolver.ih("", 0),
                        StringResolver.ih("", 7),
                        StringResolver.ih("", 5),
                        StringResolver.ih("", 1),
                        StringResolver.ih("", 0),
                        StringResolver.ih("", 3),
                        StringResolver.ih("", 8),
                        StringResolver.ih("", 1),
                        StringResolver.ih("", 8),
                        StringResolver.ih("", 4),
                        StringResolver.ih("", 6),
                        StringResolver.ih("", 5),
                        StringResolver.ih("", 5),
                        StringResolver.ih("", 5),
                        StringResolver.ih("", 4),
                        StringResolver.ih("", 2),
                        StringResolver.ih("", 2),
                        StringResolver.ih("", 4),
                        StringResolver.ih("", 5),
                        StringResolver.ih("", 5),
                        StringResolver.ih("", 5),
                        StringResolver.ih("", 8),
                        StringResolver.ih("", 2),
                        StringResolver.ih("", 5));

                    // The timestamp goes through Storage.db while the other fields use
                    // type-specific setters. The 23 bindings cover string, int, 64-bit, double and
                    // date values, each matched to its field's type.
                    Storage.db(cmd, StringResolver.ih("", 7), item.TimeStamp);
                    Storage.SetStringTypeCommandParameters(cmd, StringResolver.ih("", 6), item.User);
                    Storage.SetStringTypeCommandParameters(cmd, StringResolver.ih("", 6), item.Action);
                    Storage.SetIntTypeCommandParameters(cmd, StringResolver.ih("", 0), item.FileType);
                    Storage.SetStringTypeCommandParameters(cmd, StringResolver.ih("", 1), item.ProcessName);
                    Storage.SetStringTypeCommandParameters(cmd, StringResolver.ih("", 1), item.ProcessPath);
                    Storage.SetStringTypeCommandParameters(cmd, StringResolver.ih("", 3), item.ProcessHash);
                    Storage.SetStringTypeCommandParameters(cmd, StringResolver.ih("", 7), item.ProcessPublisher);
                    // The explicit cast makes the string setter overload the one chosen for
                    // CommandLine, whatever its declared type.
                    Storage.SetStringTypeCommandParameters(cmd, StringResolver.ih("", 6), (string)item.CommandLine);
                    Storage.SetInt64TypeCommandParameters(cmd, StringResolver.ih("", 2), item.FileSize);
                    Storage.SetStringTypeCommandParameters(cmd, StringResolver.ih("", 5), item.ParentProcessName);
                    Storage.SetStringTypeCommandParameters(cmd, StringResolver.ih("", 7), item.ParentProcessPath);
                    Storage.SetIntTypeCommandParameters(cmd, StringResolver.ih("", 5), item.UserManuallyAllowed);
                    Storage.SetIntTypeCommandParameters(cmd, StringResolver.ih("", 1), item.UserFalsePositive);
                    Storage.SetIntTypeCommandParameters(cmd, StringResolver.ih("", 7), item.ScanResult);
                    Storage.SetDoubleTypeCommandParameters(cmd, StringResolver.ih("", 0), item.VoodooAiComposite);
                    Storage.SetIntTypeCommandParameters(cmd, StringResolver.ih("", 2), item.WhitelistCloudResult);
                    Storage.SetIntTypeCommandParameters(cmd, StringResolver.ih("", 0), item.FirewallStatus);
                    Storage.SetStringTypeCommandParameters(cmd, StringResolver.ih("", 5), item.ApplicationName);
                    Storage.SetIntTypeCommandParameters(cmd, StringResolver.ih("", 6), item.WebApp);
                    Storage.SetIntTypeCommandParameters(cmd, StringResolver.ih("", 5), item.UserWebApp);
                    Storage.SetIntTypeCommandParameters(cmd, StringResolver.ih("", 1), item.VulnerableApp);
                    Storage.SetIntTypeCommandParameters(cmd, StringResolver.ih("", 4), item.UserVulnerableApp);
                    // Comparing with 1 turns the affected-row count into the success flag. For
                    // example, a count of 1 gives true, and 0 gives false.
                    isAdded = cmd.ExecuteNonQuery() == 1;
                }
            }
            catch (SQLiteException exception)
            {
                // The log text is a prefix, the exception message, a separator and the stack trace
                // joined in that order. After logging, false is returned rather than the exception
                // being rethrown.
                DeveloperLog.LogError(StringResolver.ih("", 3) + exception.Message + StringResolver.ih("", 6) + exception.StackTrace);
                isAdded = false;
            }
            return isAdded;
        }
        /// <summary>
        /// Returns a new list holding one ProcessItem for each row read, an empty list when the
        /// query yields no rows, or null when a SQLiteException occurs. Callers therefore must tell
        /// null apart from empty.
        /// </summary>
        public IList<ProcessItem> GetAllProcess()
        {
            IList<ProcessItem> list;
            try
            {
                // Rows are collected here and handed to the caller only after the reader has
                // finished without error, so a failure part-way never returns a partial list.
                IList<ProcessItem> lstScans = new List<ProcessItem>();
                using (SQLiteConnection con = Storage.GetConnection(_filePath))
                {
                    using (SQLiteCommand comma = new SQLiteCommand(con))
                    {
                        comma.CommandText = string.Format(CultureInfo.InvariantCulture, StringResolver.ih("", 4), StringResolver.ih("", 3));
                        using (SQLiteDataReader rdr = comma.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // A NULL timestamp is replaced by the local time at the moment of
                                // reading. Reading the same row twice can then give two different
                                // values.
                                DateTime db = DateTime.Now;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 6))))
                                {
                                    // Passing an already typed DateTime through Convert.ToDateTime
                                    // returns that same value, so the culture argument does not
                                    // change it.
                                    db = Convert.ToDateTime(rdr.GetDateTime(rdr.GetOrdinal(StringResolver.ih("", 6))), CultureInfo.InvariantCulture.DateTimeFormat);
                                }
                                // Each text column defaults to an empty string, never null, when
                                // the stored value is NULL. Consumers of ProcessItem can then read
                                // these fields without null checks.
                                string db1 = string.Empty;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 3))))
                                {
                                    db1 = rdr.GetString(rdr.GetOrdinal(StringResolver.ih("", 7)));
                                }
                                string db2 = string.Empty;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 1))))
                                {
                                    db2 = rdr.GetString(rdr.GetOrdinal(StringResolver.ih("", 4)));
                                }
                                // Integer columns default to 0 on NULL, so a stored NULL and a
                                // stored 0 look the same in the result.
                                int db3 = 0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 8))))
                                {
                                    db3 = rdr.GetInt32(rdr.GetOrdinal(StringResolver.ih("", 2)));
                                }
                                string db4 = string.Empty;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 2))))
                                {
                                    db4 = rdr.GetString(rdr.GetOrdinal(StringResolver.ih("", 5)));
                                }
                                string db5 = string.Empty;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 7))))
                                {
                                    db5 = rdr.GetString(rdr.GetOrdinal(StringResolver.ih("", 0)));
                                }
                                string db6 = string.Empty;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 6))))
                                {
                                    db6 = rdr.GetString(rdr.GetOrdinal(StringResolver.ih("", 0)));
                                }
                                string db7 = string.Empty;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 8))))
                                {
                                    db7 = rdr.GetString(rdr.GetOrdinal(StringResolver.ih("", 8)));
                                }
                                string db8 = string.Empty;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 2))))
                                {
                                    db8 = rdr.GetString(rdr.GetOrdinal(StringResolver.ih("", 8)));
                                }
                                // This value is read as a 64-bit integer and defaults to 0,
                                // matching the Int64 setter that AddUserLog uses for the file
                                // size.
                                long db9 = 0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 5))))
                                {
                                    db9 = rdr.GetInt64(rdr.GetOrdinal(StringResolver.ih("", 5)));
                                }
                                string db10 = string.Empty;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 0))))
                                {
                                    db10 = rdr.GetString(rdr.GetOrdinal(StringResolver.ih("", 5)));
                                }
                                string db11 = string.Empty;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 5))))
                                {
                                    db11 = rdr.GetString(rdr.GetOrdinal(StringResolver.ih("", 3)));
                                }
                                int db12 = 0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 5))))
                                {
                                    db12 = rdr.GetInt32(rdr.GetOrdinal(StringResolver.ih("", 3)));
                                }
                                int db13 = 0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 5))))
                                {
                                    db13 = rdr.GetInt32(rdr.GetOrdinal(StringResolver.ih("", 0)));
                                }
                                int db14 = 0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 6))))
                                {
                                    db14 = rdr.GetInt32(rdr.GetOrdinal(StringResolver.ih("", 1)));
                                }
                                double db15 = 0.0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 3))))
                                {
                                    db15 = Convert.ToDouble(rdr.GetDouble(rdr.GetOrdinal(StringResolver.ih("", 2))), CultureInfo.InvariantCulture.NumberFormat);
                                }
                                int db16 = 0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 5))))
                                {
                                    db16 = rdr.GetInt32(rdr.GetOrdinal(StringResolver.ih("", 7)));
                                }
                                int db17 = 0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 6))))
                                {
                                    db17 = rdr.GetInt32(rdr.GetOrdinal(StringResolver.ih("", 0)));
                                }
                                string db18 = string.Empty;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 2))))
                                {
                                    db18 = rdr.GetString(rdr.GetOrdinal(StringResolver.ih("", 4)));
                                }
                                int db19 = 0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 3))))
                                {
                                    db19 = rdr.GetInt32(rdr.GetOrdinal(StringResolver.ih("", 3)));
                                }
                                int db20 = 0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 6))))
                                {
                                    db20 = rdr.GetInt32(rdr.GetOrdinal(StringResolver.ih("", 8)));
                                }
                                int db21 = 0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 4))))
                                {
                                    db21 = rdr.GetInt32(rdr.GetOrdinal(StringResolver.ih("", 3)));
                                }
                                int db22 = 0;
                                if (!rdr.IsDBNull(rdr.GetOrdinal(StringResolver.ih("", 3))))
                                {
                                    db22 = rdr.GetInt32(rdr.GetOrdinal(StringResolver.ih("", 0)));
                                }
                                // The constructor receives 25 arguments. The fifth and twelfth are
                                // the literal 0 rather than values read from the row, so those two
                                // slots are always 0 in the items this method returns.
                                ProcessItem item = new ProcessItem(db, db1, db2, db3, 0, db4, db5, db6, db7, db8, db9, 0, db10, db11, db12, db13, db14, db15, db16, db17, db18, db19, db20, db21, db22);
                                lstScans.Add(item);
                            }
                        }
                    }
                    // The list is assigned only after the reader and command have been disposed,
                    // and the connection is disposed right after.
                    list = lstScans;
                }
            }
            catch (SQLiteException exception)
            {
                DeveloperLog.LogError(StringResolver.ih("", 8) + exception.Message + StringResolver.ih("", 5) + exception.StackTrace);
                // Null is returned on failure, unlike the empty list returned when there are no
                // rows.
                list = null;
            }
            return list;
        }
        /// <summary>
        /// Returns a DataTable filled from the query, or null after a logged SQLiteException. Other
        /// exception types are not caught.
        /// </summary>
        public DataTable GetUserLogTable()
        {
            DataTable dataTable;
            try
            {
                using (DataTable dt = new DataTable())
                {
                    // Only the first column is typed as DateTime. Columns added by name alone
                    // default to string, so Fill stores the other predefined columns as text.
                    dt.Columns.Add(StringResolver.ih("", 6), typeof(DateTime));
                    // The predefined columns are matched by name when the adapter fills the table.
                    // The adapter's default schema handling adds any result column that has no
                    // match here.
                    dt.Columns.Add(StringResolver.ih("", 1));
                    dt.Columns.Add(StringResolver.ih("", 2));
                    dt.Columns.Add(StringResolver.ih("", 3));
                    dt.Columns.Add(StringResolver.ih("", 1));
                    dt.Columns.Add(StringResolver.ih("", 7));
                    dt.Columns.Add(StringResolver.ih("", 2));
                    dt.Columns.Add(StringResolver.ih("", 0));
                    dt.Columns.Add(StringResolver.ih("", 1));
                    dt.Columns.Add(StringResolver.ih("", 0));
                    dt.Columns.Add(StringResolver.ih("", 2));
                    dt.Columns.Add(StringResolver.ih("", 7));
                    dt.Columns.Add(StringResolver.ih("", 8));
                    using (SQLiteConnection con = Storage.GetConnection(_filePath))
                    {
                        using (SQLiteCommand comma = new SQLiteCommand(con))
                        {
                            comma.CommandText = string.Format(CultureInfo.InvariantCulture, StringResolver.ih("", 7), StringResolver.ih("", 4));
                            using (SQLiteDataAdapter da = new SQLiteDataAdapter(comma))
                            {
                                // Fill appends every row the adapter's query returns into the
                                // prepared columns.
                                da.Fill(dt);
                            }
                        }
                        dataTable = dt;
                    }
                }
            }
            catch (SQLiteException exception)
            {
                // The log is built the same way as in the other methods, after which null is
                // returned.
                DeveloperLog.LogError(StringResolver.ih("", 0) + exception.Message + StringResolver.ih("", 2) + exception.StackTrace);
                dataTable = null;
            }
            return dataTable;
        }
        /// <summary>
        /// Returns nothing and swallows SQLiteException after logging it, so callers cannot tell
        /// whether every step ran. The statements run one at a time in a fixed order, and the first
        /// failure skips all later steps.
        /// </summary>
        public void UpdateDatabaseFiles()
        {
            try
            {
                using (SQLiteConnection con = Storage.GetConnection(_filePath))
                using (SQLiteCommand comma = new SQLiteCommand(con))
                {
                    // The schema is read once, before any statement runs. Every later check tests
                    // this snapshot, so a statement run by an earlier step does not change what a
                    // later check sees.
                    DataTable dt = con.GetSchema(StringResolver.ih("", 7));
                    // Select returns the rows matching the filter expression. A length of 0 means
                    // nothing matched, and only then is the paired statement run.
                    if (dt.Select(StringResolver.ih("", 5)).Length == 0)
                    {
                        comma.CommandText = string.Format(CultureInfo.InvariantCulture, StringResolver.ih("", 7));
                        comma.ExecuteNonQuery();
                    }
                    if (dt.Select(StringResolver.ih("", 4)).Length == 0)
                    {
                        comma.CommandText = string.Format(CultureInfo.InvariantCulture, StringResolver.ih("", 2));
                        comma.ExecuteNonQuery();
                    }
                    // The same command object is reused for each step by replacing its text before
                    // every ExecuteNonQuery.
                    bool flag = dt.Select(StringResolver.ih("", 7)).Length == 0;
                    if (flag)
                    {
                        comma.CommandText = string.Format(CultureInfo.InvariantCulture, StringResolver.ih("", 1));
                        comma.ExecuteNonQuery();
                    }
                    bool flag2 = dt.Select(StringResolver.ih("", 0)).Length == 0;
                    if (flag2)
                    {
                        comma.CommandText = string.Format(CultureInfo.InvariantCulture, StringResolver.ih("", 1));
                        comma.ExecuteNonQuery();
                    }
                    // Each check stands alone, so several statements can run in one call when
                    // several filters find no match.
                    bool flag3 = dt.Select(StringResolver.ih("", 0)).Length == 0;
                    if (flag3)
                    {
                        comma.CommandText = string.Format(CultureInfo.InvariantCulture, StringResolver.ih("", 4));
                        comma.ExecuteNonQuery();
                    }
                    bool flag4 = dt.Select(StringResolver.ih("", 3)).Length == 0;
                    if (flag4)
                    {
                        comma.CommandText = string.Format(CultureInfo.InvariantCulture, StringResolver.ih("", 0));
                        comma.ExecuteNonQuery();
                    }
                    bool flag5 = dt.Select(StringResolver.ih("", 3)).Length == 0;
                    if (flag5)
                    {
                        comma.CommandText = string.Format(CultureInfo.InvariantCulture, StringResolver.ih("", 4));
                        comma.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException exception)
            {
                // Failures are only logged. Statements already run before the exception are not
                // undone by this method.
                DeveloperLog.LogError(StringResolver.ih("", 8) + exception.Message + StringResolver.ih("", 8) + exception.StackTrace);
            }
        }
    }
}
