/*
 * Stores and reads per-user activity records in a single SQLite table. Each method opens its own
 * connection through Storage.GetConnection for the path given to the constructor. It then builds
 * the SQL from the constant table and column names, binds values as named parameters through
 * Storage helpers, and disposes the command and connection before returning. CreateTable holds the
 * table definition; none of these methods runs it, so the table must already exist.
 */
using System.Data.SQLite;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace FenvoTro {
    public class UserLog {
        private readonly string _filePath;

        public UserLog(string filePath) {
            _filePath = filePath;
        }

        public bool AddUserLog(UserLogItem item) {
            bool bDone = false;
            using (SQLiteConnection connection = Storage.GetConnection(_filePath)) {
                using (SQLiteCommand command = new SQLiteCommand(connection)) {
                    // Produces INSERT INTO UserLog (SID,DateTime,Action,Process,Path,Hash)
                    // VALUES(:SID, :DateTime, ...); parameters are bound by name, so the order of
                    // the calls below does not matter.
                    command.CommandText = string.Format(CultureInfo.InvariantCulture,
                            "INSERT INTO {0} ({1},{2},{3},{4},{5},{6}) VALUES(:{1}, :{2}, :{3}, :{4}, :{5}, :{6});",
                                     TableName, SID, DateTime, Action, Process, Path, Hash);
                    Storage.SetDateTimeTypeCommandParameters(command, DateTime, item.DateTime);
                    Storage.SetStringTypeCommandParameters(command, SID, item.SID);
                    Storage.SetStringTypeCommandParameters(command, Action, item.Action);
                    Storage.SetStringTypeCommandParameters(command, Process, item.Process);
                    Storage.SetStringTypeCommandParameters(command, Path, item.Path);
                    Storage.SetStringTypeCommandParameters(command, Hash, item.Hash);

                    // The result is true only when exactly one row was affected; a SQLite error
                    // surfaces as an exception rather than as false.
                    bDone = (1 == command.ExecuteNonQuery());
                }
            }

            return bDone;
        }

        /// <summary>
        /// Returns an empty list when no row has this SID.
        /// </summary>
        public IList<UserLogItem> GetUserLog(string sid) {
            IList<UserLogItem> userLogList = new List<UserLogItem>();

            using (SQLiteConnection connection = Storage.GetConnection(_filePath)) {
                using (SQLiteCommand command = new SQLiteCommand(connection)) {
                    command.CommandText = string.Format(CultureInfo.InvariantCulture,
                        "SELECT * from {0} WHERE {1} = :{1}",
                        TableName, SID);
                    Storage.SetStringTypeCommandParameters(command, SID, sid);

                    // Columns are located by name with GetOrdinal, so SELECT * works regardless of
                    // table column order; every read field is expected to hold a value of the
                    // requested type.
                    using (SQLiteDataReader reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            userLogList.Add(new UserLogItem(
                                reader.GetDateTime(reader.GetOrdinal(DateTime)),
                                reader.GetString(reader.GetOrdinal(SID)),
                                reader.GetString(reader.GetOrdinal(Action)),
                                reader.GetString(reader.GetOrdinal(Process)),
                                reader.GetString(reader.GetOrdinal(Path)),
                                reader.GetString(reader.GetOrdinal(Hash))
                                ));
                        }
                    }
                }
            }
            return userLogList;
        }

        /// <summary>
        /// Deletes only rows whose SID matches; the parameterless overload below empties the whole
        /// table.
        /// </summary>
        public void ClearAll(string sid) {
            using (SQLiteConnection connection = Storage.GetConnection(_filePath)) {
                using (SQLiteCommand command = new SQLiteCommand(connection)) {
                    command.CommandText = string.Format(CultureInfo.InvariantCulture,
                        "DELETE FROM {0} WHERE {1} = :{1};",
                                 TableName, SID);
                    Storage.SetStringTypeCommandParameters(command, SID, sid);

                    command.ExecuteNonQuery();
                }
            }
        }

        public void ClearAll() {
            using (SQLiteConnection connection = Storage.GetConnection(_filePath)) {
                using (SQLiteCommand command = new SQLiteCommand(connection)) {
                    command.CommandText = string.Format(CultureInfo.InvariantCulture,
                        "DELETE FROM {0};", TableName);

                    command.ExecuteNonQuery();
                }
            }
        }

        private const string TableName = "UserLog";
        /// <summary>
        /// Each constant is used both as a column name and as the matching :name parameter in the
        /// SQL text.
        /// </summary>
        private const string DateTime = "DateTime";
        private const string SID = "SID";
        private const string Action = "Action";
        private const string Process = "Process";
        private const string Path = "Path";
        private const string Hash = "Hash";

        /// <summary>
        /// Column order here differs from the INSERT column list, which is harmless because inserts
        /// name their columns explicitly.
        /// </summary>
        public static readonly string CreateTable = string.Format(CultureInfo.InvariantCulture,
            "CREATE TABLE {0}" +
            "({1} DATETIME, {2} VARCHAR, {3} VARCHAR, {4} VARCHAR, {5} VARCHAR, {6} VARCHAR);",
            TableName, DateTime, SID, Action, Process, Path, Hash);
    }
}
