/*
 * Creates fresh SQLite database files from one SQL statement each and offers shared helpers for
 * opening connections and binding typed command parameters. The two Initialize methods pass a path
 * plus the SQL text from UserLogStorage.CreateTable or WhitelistStorage.CreateTable to
 * CreateDatabase. GetConnection hands back an already opened connection, and each Set helper adds
 * one named, typed parameter to a command before it runs.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace FenvoTro {
    public class Storage {
        public static bool InitializeUserLogFileSchema(string userLogFileFullPath) {
            return CreateDatabase(userLogFileFullPath, UserLogStorage.CreateTable);
        }

        public static bool InitializeWhitelistFileSchema(string whitelistFileFullPath) {
            return CreateDatabase(whitelistFileFullPath, WhitelistStorage.CreateTable);
        }

        /// <summary>
        /// Any existing file is deleted first, so a true result means a new database holding only
        /// what the given statement creates. Only SQLiteException is caught: it is logged, the file
        /// is removed and false is returned, while other exceptions, such as IO errors from
        /// File.Delete, propagate to the caller.
        /// </summary>
        static bool CreateDatabase(string filePath, string createTableSql) {
            try {
                if (File.Exists(filePath)) {
                    File.Delete(filePath);
                }

                using (var connection = new SQLiteConnection(BuildConnectionString(filePath))) {
                    connection.SetPassword("");
                    connection.Open();

                    using (var command = connection.CreateCommand()) {
                        command.CommandText = createTableSql;
                        command.ExecuteNonQuery();
                    }
                }

                return true;
            } catch (SQLiteException ex) {
                DeveloperLog.LogError("Unexpected Database Error : " + ex.Message + "\n" + ex.StackTrace);

                // Deleting the partly built file keeps a later open from finding a database
                // without its table.
                if (File.Exists(filePath)) {
                    File.Delete(filePath);
                }

                return false;
            }
        }

        /// <summary>
        /// For example, "users.db" yields "Data Source=users.db;Version=3;".
        /// </summary>
        public static string BuildConnectionString(string fullFilePath) {
            return "Data Source=" + fullFilePath + ";Version=3;";
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        public static SQLiteConnection GetConnection(string fullFilePath) {
            var connection = new SQLiteConnection(BuildConnectionString(fullFilePath));
            connection.Open();
            return connection;
        }

        public static void SetStringTypeCommandParameters(SQLiteCommand command, string parameterName, string data) {
            var param = command.Parameters.Add(parameterName, DbType.String);
            // Null and empty input are both stored as an empty string, so this helper never binds
            // a NULL value.
            param.Value = string.IsNullOrEmpty(data) ? string.Empty : data;
        }

        public static void SetIntTypeCommandParameters(SQLiteCommand command, string parameterName, int data) {
            var param = command.Parameters.Add(parameterName, DbType.Int32);
            param.Value = data;
        }

        public static void SetInt64TypeCommandParameters(SQLiteCommand command, string parameterName, long data) {
            var param = command.Parameters.Add(parameterName, DbType.Int64);
            param.Value = data;
        }

        internal static void SetDateTimeTypeCommandParameters(SQLiteCommand command, string parameterName, DateTime data) {
            var param = command.Parameters.Add(parameterName, DbType.DateTime);
            param.Value = data;
        }

        public static void SetDoubleTypeCommandParameters(SQLiteCommand command, string parameterName, double data) {
            var param = command.Parameters.Add(parameterName, DbType.Double);
            param.Value = data;
        }
    }
}
