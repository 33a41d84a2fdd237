/*
 * Keeps one row per process in the SQLite table BrasaVikSnapShotStorage, in the database file
 * given to the constructor, keyed by the pair of process path and process hash. Each public method
 * gets a fresh connection from Storage.GetConnection and builds one SQL command. It binds
 * ProcessItem values through the Storage.Set*TypeCommandParameters helpers, runs the command, and
 * lets the using blocks dispose the reader, command and connection. AddProcess writes whole rows.
 * DoesProcessExists, GetScanResult, UpdateScanResult, SetScanResultsToMinusOne and RemoveProcess
 * locate one row by path and hash. GetAllProcess and GetAllProcessesTable read back every row.
 * Only SQLiteException is caught: it is logged to DeveloperLog and turned into a fallback result,
 * and any other exception reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace FenvoTro
{
	public class SnapShotStorage
	{
		/// <summary>
		/// Database file path taken from the constructor; it is never changed afterwards, so every
		/// call on one instance uses the same database.
		/// </summary>
		private readonly string dbFilePath;

		/// <summary>
		/// Builds the table DDL with twenty columns. PROCESS_PATH and PROCESS_HASH (placeholders 6
		/// and 7) are NOT NULL and together form the primary key, which is why every lookup, update
		/// and delete below filters on exactly those two columns. IF NOT EXISTS lets the statement
		/// run against a database that already has the table without failing.
		/// </summary>
		public static readonly string CreateTable = string.Format(CultureInfo.InvariantCulture, "CREATE TABLE IF NOT EXISTS {0}({1} DATETIME, {2} TEXT, {3} TEXT, {4} INTEGER, {5} TEXT, {6} TEXT NOT NULL, {7} TEXT NOT NULL, {8} TEXT, {9} TEXT, {10} INTEGER, {11} TEXT, {12} TEXT, {13} INTEGER, {14} INTEGER, {15} INTEGER, {16} DATETIME, {17} INTEGER, {18} INTEGER, {19} INTEGER, {20} REAL, PRIMARY KEY({6}, {7}))", new object[]
		{
			"BrasaVikSnapShotStorage",
			"ScanDate",
			"User",
			"BEHAVIOR_ACTION",
			"FILE_TYPE",
			"PROCESS_NAME",
			"PROCESS_PATH",
			"PROCESS_HASH",
			"PROCESS_PUBLISHER",
			"COMMAND_LINE",
			"FILE_SIZE",
			"PARENT_PROCESS_NAME",
			"PARENT_PROCESS_PATH",
			"USER_RESPONSE_ALLOW",
			"USER_RESPONSE_FALSE_POSITIVE",
			"VT_VALIDATION_RESULT",
			"VT_SCAN_DATE",
			"VT_THREATS_DETECTED",
			"VT_ENGINE_COUNT",
			"VT_FALSE_POSITIVES",
			"VOODOO_AI_COMPOSITE"
		});
		/// <summary>
		/// Stores the path and does nothing else; the database is not touched until a method runs.
		/// </summary>
		public SnapShotStorage(string filePath)
		{
			this.dbFilePath = filePath;
		}
		/// <summary>
		/// Returns true when a row with the item's path and hash exists. It returns false when
		/// there is no such row or when SQLite throws.
		/// </summary>
		public bool DoesProcessExists(ProcessItem item)
		{
			bool result;
			try
			{
				using (SQLiteConnection sQLiteConnection = Storage.GetConnection(this.dbFilePath))
				{
					using (SQLiteCommand sQLiteCommand = new SQLiteCommand(sQLiteConnection))
					{
						// Selects the constant 1 rather than any columns, because only the
						// presence of a row matters here.
						sQLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "SELECT 1 FROM {0} WHERE {1} = @PROCESS_PATH AND {2} = @PROCESS_HASH;", new object[]
						{
							"BrasaVikSnapShotStorage",
							"PROCESS_PATH",
							"PROCESS_HASH"
						});
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_PATH", item.ProcessPath);
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_HASH", item.ProcessHash);
						using (SQLiteDataReader sQLiteDataReader = sQLiteCommand.ExecuteReader())
						{
							// Read returns true if the query yielded at least one row; with the
							// composite primary key, there is at most one.
							result = sQLiteDataReader.Read();
						}
					}
				}
			}
			catch (SQLiteException ex)
			{
				DeveloperLog.LogError("[DoesProcessExists] - " + ex.Message + " " + ex.StackTrace);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Inserts the item as a full row, or replaces the row that already has the same path and
		/// hash. It returns true when the command reports exactly one affected row, and false on
		/// any other count or on SQLiteException.
		/// </summary>
		public bool AddProcess(ProcessItem item)
		{
			bool result;
			try
			{
				using (SQLiteConnection sQLiteConnection = Storage.GetConnection(this.dbFilePath))
				{
					using (SQLiteCommand sQLiteCommand = new SQLiteCommand(sQLiteConnection))
					{
						// REPLACE resolves a primary-key conflict by removing the existing row and
						// inserting this one. Columns are not merged, so every column, ScanDate
						// included, takes the new values.
						sQLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "REPLACE INTO {0}({1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15},{16},{17},{18},{19},{20}) VALUES (@ScanDate,@User,@BEHAVIOR_ACTION,@FILE_TYPE,@PROCESS_NAME,@PROCESS_PATH,@PROCESS_HASH,@PROCESS_PUBLISHER,@COMMAND_LINE,@FILE_SIZE,@PARENT_PROCESS_NAME,@PARENT_PROCESS_PATH,@USER_RESPONSE_ALLOW,@USER_RESPONSE_FALSE_POSITIVE,@VT_VALIDATION_RESULT,@VT_SCAN_DATE,@VT_THREATS_DETECTED,@VT_ENGINE_COUNT,@VT_FALSE_POSITIVES,@VOODOO_AI_COMPOSITE);", new object[]
						{
							"BrasaVikSnapShotStorage",
							"ScanDate",
							"User",
							"BEHAVIOR_ACTION",
							"FILE_TYPE",
							"PROCESS_NAME",
							"PROCESS_PATH",
							"PROCESS_HASH",
							"PROCESS_PUBLISHER",
							"COMMAND_LINE",
							"FILE_SIZE",
							"PARENT_PROCESS_NAME",
							"PARENT_PROCESS_PATH",
							"USER_RESPONSE_ALLOW",
							"USER_RESPONSE_FALSE_POSITIVE",
							"VT_VALIDATION_RESULT",
							"VT_SCAN_DATE",
							"VT_THREATS_DETECTED",
							"VT_ENGINE_COUNT",
							"VT_FALSE_POSITIVES",
							"VOODOO_AI_COMPOSITE"
						});
						// ScanDate always comes from the local clock at the time of writing; the
						// item carries no value for it.
						Storage.SetDateTimeTypeCommandParameters(sQLiteCommand, "@ScanDate", DateTime.Now);
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@User", item.User);
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@BEHAVIOR_ACTION", item.Action);
						Storage.SetIntTypeCommandParameters(sQLiteCommand, "@FILE_TYPE", item.FileType);
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_NAME", item.ProcessName);
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_PATH", item.ProcessPath);
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_HASH", item.ProcessHash);
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_PUBLISHER", item.ProcessPublisher);
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@COMMAND_LINE", item.CommandLine);
						// FILE_SIZE is bound as a 64-bit integer, matching the GetInt64 read in
						// GetAllProcess.
						Storage.SetInt64TypeCommandParameters(sQLiteCommand, "@FILE_SIZE", item.FileSize);
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PARENT_PROCESS_NAME", item.ParentProcessName);
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PARENT_PROCESS_PATH", item.ParentProcessPath);
						Storage.SetIntTypeCommandParameters(sQLiteCommand, "@USER_RESPONSE_ALLOW", item.UserManuallyAllowed);
						Storage.SetIntTypeCommandParameters(sQLiteCommand, "@USER_RESPONSE_FALSE_POSITIVE", item.UserFalsePositive);
						Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_VALIDATION_RESULT", item.ScanResult);
						// VT_SCAN_DATE comes from the item, unlike ScanDate above, so a replaced
						// row keeps whatever date the caller supplies.
						Storage.SetDateTimeTypeCommandParameters(sQLiteCommand, "@VT_SCAN_DATE", item.VTScanDate);
						Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_THREATS_DETECTED", item.VTThreatsDetected);
						Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_ENGINE_COUNT", item.VTEngineCount);
						Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_FALSE_POSITIVES", item.VTFalsePositives);
						Storage.SetDoubleTypeCommandParameters(sQLiteCommand, "@VOODOO_AI_COMPOSITE", item.VoodooAiComposite);
						// ExecuteNonQuery returns the affected row count that SQLite reports, so
						// the result is true only when that count is 1.
						result = (sQLiteCommand.ExecuteNonQuery() == 1);
					}
				}
			}
			catch (SQLiteException ex)
			{
				// The error is logged with message and stack trace, and the failure shows up to
				// callers only as false.
				DeveloperLog.LogError("[AddProcess] - " + ex.Message + " " + ex.StackTrace);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Returns the stored VT_VALIDATION_RESULT for the item's path and hash, but only when it
		/// differs from item.ScanResult. Example: stored 2 and item 2 gives -3, stored 5 and item 2
		/// gives 5, no matching row gives -3, and a SQLiteException gives 0.
		/// </summary>
		public int GetScanResult(ProcessItem item)
		{
			checked
			{
				int result;
				try
				{
					// -3 is what is returned when the query yields no row or only rows whose
					// result is NULL.
					int scanResult = -3;
					using (SQLiteConnection sQLiteConnection = Storage.GetConnection(this.dbFilePath))
					{
						using (SQLiteCommand sQLiteCommand = new SQLiteCommand(sQLiteConnection))
						{
							// The <> filter drops the row when its stored result equals the
							// item's, so a caller comparing against -3 can tell "unchanged or
							// absent" apart from "different".
							sQLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "SELECT VT_VALIDATION_RESULT FROM {0} WHERE {1}= @PROCESS_PATH AND {2}= @PROCESS_HASH AND VT_VALIDATION_RESULT<> @VT_VALIDATION_RESULT", new object[]
							{
								"BrasaVikSnapShotStorage",
								"PROCESS_PATH",
								"PROCESS_HASH"
							});
							Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_PATH", item.ProcessPath);
							Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_HASH", item.ProcessHash);
							// The item's own ScanResult is the value to exclude, not a value to
							// look up.
							Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_VALIDATION_RESULT", item.ScanResult);
							using (SQLiteDataReader sQLiteDataReader = sQLiteCommand.ExecuteReader())
							{
								// The loop overwrites scanResult for each non-NULL row, so if
								// several rows came back the last one read would win.
								while (sQLiteDataReader.Read())
								{
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("VT_VALIDATION_RESULT")))
									{
										scanResult = sQLiteDataReader.GetInt32(sQLiteDataReader.GetOrdinal("VT_VALIDATION_RESULT"));
									}
								}
							}
							result = scanResult;
						}
					}
				}
				catch (SQLiteException ex)
				{
					DeveloperLog.LogError(" SQLException - [GetScanResult] - " + ex.Message + " " + ex.StackTrace);
					// The error path yields 0, which is distinct from the -3 default of the
					// success path.
					result = 0;
				}
				return result;
			}
		}
		/// <summary>
		/// Overwrites the publisher, file size, validation result, threat, engine and
		/// false-positive counts, and the composite score on the row matching the item's path and
		/// hash. The result is typed object: a boxed true when exactly one row changed, a boxed
		/// false when none matched, and null on SQLiteException.
		/// </summary>
		public object UpdateScanResult(ProcessItem item)
		{
			checked
			{
				object result;
				try
				{
					using (SQLiteConnection sQLiteConnection = Storage.GetConnection(this.dbFilePath))
					{
						using (SQLiteCommand sQLiteCommand = new SQLiteCommand(sQLiteConnection))
						{
							// PROCESS_PATH and PROCESS_HASH are set to the same values the WHERE
							// clause matches on, so the key of the row never changes. ScanDate,
							// User, command line, parent fields and user responses are left as
							// stored.
							sQLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET {1}=@PROCESS_PATH,{2}=@PROCESS_HASH,{3}=@PROCESS_PUBLISHER,{4}=@FILE_SIZE,{5}=@VT_VALIDATION_RESULT,{6}=@VT_THREATS_DETECTED,{7}=@VT_ENGINE_COUNT,{8}=@VT_FALSE_POSITIVES,{9}=@VOODOO_AI_COMPOSITE WHERE {1}=@PROCESS_PATH AND {2}=@PROCESS_HASH", new object[]
							{
								"BrasaVikSnapShotStorage",
								"PROCESS_PATH",
								"PROCESS_HASH",
								"PROCESS_PUBLISHER",
								"FILE_SIZE",
								"VT_VALIDATION_RESULT",
								"VT_THREATS_DETECTED",
								"VT_ENGINE_COUNT",
								"VT_FALSE_POSITIVES",
								"VOODOO_AI_COMPOSITE"
							});
							Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_PATH", item.ProcessPath);
							Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_HASH", item.ProcessHash);
							Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_PUBLISHER", item.ProcessPublisher);
							Storage.SetInt64TypeCommandParameters(sQLiteCommand, "@FILE_SIZE", item.FileSize);
							Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_VALIDATION_RESULT", item.ScanResult);
							Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_THREATS_DETECTED", item.VTThreatsDetected);
							Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_ENGINE_COUNT", item.VTEngineCount);
							Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_FALSE_POSITIVES", item.VTFalsePositives);
							Storage.SetDoubleTypeCommandParameters(sQLiteCommand, "@VOODOO_AI_COMPOSITE", item.VoodooAiComposite);
							// Zero affected rows means no stored row had this path and hash; the
							// method does not insert one in that case.
							result = (sQLiteCommand.ExecuteNonQuery() == 1);
						}
					}
				}
				catch (SQLiteException ex)
				{
					DeveloperLog.LogError("[UpdateScanResult] - " + ex.Message + " " + ex.StackTrace);
					// null here lets callers tell a database failure apart from a false "no row
					// matched".
					result = null;
				}
				return result;
			}
		}
		/// <summary>
		/// Writes the validation result, threat, engine and false-positive counts, and composite
		/// score from the item onto the row with the same path and hash. It writes whatever
		/// item.ScanResult holds, so the caller must put the value it wants into the item. Results
		/// are boxed true or false, or null on SQLiteException, as in UpdateScanResult.
		/// </summary>
		public object SetScanResultsToMinusOne(ProcessItem item)
		{
			checked
			{
				object result;
				try
				{
					using (SQLiteConnection sQLiteConnection = Storage.GetConnection(this.dbFilePath))
					{
						using (SQLiteCommand sQLiteCommand = new SQLiteCommand(sQLiteConnection))
						{
							// Unlike UpdateScanResult, this statement leaves PROCESS_PUBLISHER and
							// FILE_SIZE untouched.
							sQLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET {1}=@PROCESS_PATH,{2}=@PROCESS_HASH,{3}=@VT_VALIDATION_RESULT,{4}=@VT_THREATS_DETECTED,{5}=@VT_ENGINE_COUNT,{6}=@VT_FALSE_POSITIVES,{7}=@VOODOO_AI_COMPOSITE WHERE {1}=@PROCESS_PATH AND {2}=@PROCESS_HASH", new object[]
							{
								"BrasaVikSnapShotStorage",
								"PROCESS_PATH",
								"PROCESS_HASH",
								"VT_VALIDATION_RESULT",
								"VT_THREATS_DETECTED",
								"VT_ENGINE_COUNT",
								"VT_FALSE_POSITIVES",
								"VOODOO_AI_COMPOSITE"
							});
							Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_PATH", item.ProcessPath);
							Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_HASH", item.ProcessHash);
							Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_VALIDATION_RESULT", item.ScanResult);
							Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_THREATS_DETECTED", item.VTThreatsDetected);
							Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_ENGINE_COUNT", item.VTEngineCount);
							Storage.SetIntTypeCommandParameters(sQLiteCommand, "@VT_FALSE_POSITIVES", item.VTFalsePositives);
							Storage.SetDoubleTypeCommandParameters(sQLiteCommand, "@VOODOO_AI_COMPOSITE", item.VoodooAiComposite);
							// True only for exactly one changed row; a missing row gives false.
							result = (sQLiteCommand.ExecuteNonQuery() == 1);
						}
					}
				}
				catch (SQLiteException ex)
				{
					DeveloperLog.LogError("[SetScanResultsToMinusOne] - " + ex.Message + " " + ex.StackTrace);
					result = null;
				}
				return result;
			}
		}
		/// <summary>
		/// Reads every row into a new ProcessItem list, substituting defaults for NULL columns. An
		/// empty table gives an empty list, and a SQLiteException gives null.
		/// </summary>
		public IList<ProcessItem> GetAllProcess()
		{
			checked
			{
				IList<ProcessItem> result;
				try
				{
					// The list is built outside the reader so that only a fully completed read is
					// returned; an exception part way through discards it.
					IList<ProcessItem> list = new List<ProcessItem>();
					using (SQLiteConnection sQLiteConnection = Storage.GetConnection(this.dbFilePath))
					{
						using (SQLiteCommand sQLiteCommand = new SQLiteCommand(sQLiteConnection))
						{
							sQLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", new object[]
							{
								"BrasaVikSnapShotStorage"
							});
							using (SQLiteDataReader sQLiteDataReader = sQLiteCommand.ExecuteReader())
							{
								while (sQLiteDataReader.Read())
								{
									// A NULL ScanDate becomes the current time rather than a fixed
									// value, so two reads of the same row can differ.
									DateTime scanDate = DateTime.Now;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("ScanDate")))
									{
										scanDate = sQLiteDataReader.GetDateTime(sQLiteDataReader.GetOrdinal("ScanDate"));
									}
									string user = string.Empty;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("User")))
									{
										user = sQLiteDataReader.GetString(sQLiteDataReader.GetOrdinal("User"));
									}
									string action = string.Empty;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("BEHAVIOR_ACTION")))
									{
										action = sQLiteDataReader.GetString(sQLiteDataReader.GetOrdinal("BEHAVIOR_ACTION"));
									}
									int fileType = 0;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("FILE_TYPE")))
									{
										fileType = sQLiteDataReader.GetInt32(sQLiteDataReader.GetOrdinal("FILE_TYPE"));
									}
									string processName = string.Empty;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("PROCESS_NAME")))
									{
										processName = sQLiteDataReader.GetString(sQLiteDataReader.GetOrdinal("PROCESS_NAME"));
									}
									string processPath = string.Empty;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("PROCESS_PATH")))
									{
										processPath = sQLiteDataReader.GetString(sQLiteDataReader.GetOrdinal("PROCESS_PATH"));
									}
									string processHash = string.Empty;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("PROCESS_HASH")))
									{
										processHash = sQLiteDataReader.GetString(sQLiteDataReader.GetOrdinal("PROCESS_HASH"));
									}
									string processPublisher = string.Empty;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("PROCESS_PUBLISHER")))
									{
										processPublisher = sQLiteDataReader.GetString(sQLiteDataReader.GetOrdinal("PROCESS_PUBLISHER"));
									}
									string commandLine = string.Empty;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("COMMAND_LINE")))
									{
										commandLine = sQLiteDataReader.GetString(sQLiteDataReader.GetOrdinal("COMMAND_LINE"));
									}
									long fileSize = 0L;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("FILE_SIZE")))
									{
										fileSize = sQLiteDataReader.GetInt64(sQLiteDataReader.GetOrdinal("FILE_SIZE"));
									}
									string parentProcessName = string.Empty;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("PARENT_PROCESS_NAME")))
									{
										parentProcessName = sQLiteDataReader.GetString(sQLiteDataReader.GetOrdinal("PARENT_PROCESS_NAME"));
									}
									string parentProcessPath = string.Empty;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("PARENT_PROCESS_PATH")))
									{
										parentProcessPath = sQLiteDataReader.GetString(sQLiteDataReader.GetOrdinal("PARENT_PROCESS_PATH"));
									}
									int userManuallyAllowed = 0;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("USER_RESPONSE_ALLOW")))
									{
										userManuallyAllowed = sQLiteDataReader.GetInt32(sQLiteDataReader.GetOrdinal("USER_RESPONSE_ALLOW"));
									}
									int userFalsePositive = 0;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("USER_RESPONSE_FALSE_POSITIVE")))
									{
										userFalsePositive = sQLiteDataReader.GetInt32(sQLiteDataReader.GetOrdinal("USER_RESPONSE_FALSE_POSITIVE"));
									}
									// A NULL VT_VALIDATION_RESULT becomes 0 here, while
									// GetScanResult ignores NULL rows and falls back to -3.
									int scanResult = 0;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("VT_VALIDATION_RESULT")))
									{
										scanResult = sQLiteDataReader.GetInt32(sQLiteDataReader.GetOrdinal("VT_VALIDATION_RESULT"));
									}
									// VT_SCAN_DATE follows the same rule as ScanDate, defaulting
									// to the current time when NULL.
									DateTime vTScanDate = DateTime.Now;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("VT_SCAN_DATE")))
									{
										vTScanDate = sQLiteDataReader.GetDateTime(sQLiteDataReader.GetOrdinal("VT_SCAN_DATE"));
									}
									int vTThreatsDetected = 0;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("VT_THREATS_DETECTED")))
									{
										vTThreatsDetected = sQLiteDataReader.GetInt32(sQLiteDataReader.GetOrdinal("VT_THREATS_DETECTED"));
									}
									int vTEngineCount = 0;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("VT_ENGINE_COUNT")))
									{
										vTEngineCount = sQLiteDataReader.GetInt32(sQLiteDataReader.GetOrdinal("VT_ENGINE_COUNT"));
									}
									int vTFalsePositives = 0;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("VT_FALSE_POSITIVES")))
									{
										vTFalsePositives = sQLiteDataReader.GetInt32(sQLiteDataReader.GetOrdinal("VT_FALSE_POSITIVES"));
									}
									double voodooAiComposite = 0.0;
									if (!sQLiteDataReader.IsDBNull(sQLiteDataReader.GetOrdinal("VOODOO_AI_COMPOSITE")))
									{
										voodooAiComposite = sQLiteDataReader.GetDouble(sQLiteDataReader.GetOrdinal("VOODOO_AI_COMPOSITE"));
									}
									// The two 0u arguments do not come from any column, so those
									// ProcessItem values are always zero after a read. The cast of
									// fileSize to ulong runs inside the checked block, so a
									// negative stored FILE_SIZE throws OverflowException, which is
									// not caught here.
									list.Add(new ProcessItem(scanDate, user, action, fileType, 0u, processName, processPath, processHash, processPublisher, commandLine, (ulong)fileSize, 0u, parentProcessName, parentProcessPath, userManuallyAllowed, userFalsePositive, scanResult, vTScanDate, vTThreatsDetected, vTEngineCount, vTFalsePositives, voodooAiComposite));
								}
							}
						}
					}
					result = list;
				}
				catch (SQLiteException ex)
				{
					DeveloperLog.LogError("[GetAllProcess] - " + ex.Message + " " + ex.StackTrace);
					// null signals a database error; callers must check for it before enumerating.
					result = null;
				}
				return result;
			}
		}
		/// <summary>
		/// Fills a DataTable with every row of the table for callers that want tabular data instead
		/// of ProcessItem objects. It returns null on SQLiteException.
		/// </summary>
		public DataTable GetAllProcessesTable()
		{
			checked
			{
				DataTable result;
				try
				{
					using (DataTable dataTable = new DataTable())
					{
						// VT_SCAN_DATE is declared with DateTime type before filling, so the
						// adapter loads it into a DateTime column.
						dataTable.Columns.Add("VT_SCAN_DATE", typeof(DateTime));
						// Columns added by name alone get the DataTable default type of string, so
						// these values arrive as text rather than numbers.
						dataTable.Columns.Add("VT_ENGINE_COUNT");
						dataTable.Columns.Add("VT_FALSE_POSITIVES");
						dataTable.Columns.Add("USER_RESPONSE_ALLOW");
						dataTable.Columns.Add("PARENT_PROCESS_PATH");
						dataTable.Columns.Add("PARENT_PROCESS_NAME");
						dataTable.Columns.Add("FILE_TYPE");
						dataTable.Columns.Add("USER_RESPONSE_FALSE_POSITIVE");
						dataTable.Columns.Add("FILE_SIZE");
						dataTable.Columns.Add("COMMAND_LINE");
						dataTable.Columns.Add("BEHAVIOR_ACTION");
						dataTable.Columns.Add("User");
						dataTable.Columns.Add("PROCESS_HASH");
						dataTable.Columns.Add("PROCESS_PATH");
						dataTable.Columns.Add("PROCESS_NAME");
						dataTable.Columns.Add("PROCESS_PUBLISHER");
						dataTable.Columns.Add("VOODOO_AI_COMPOSITE");
						using (SQLiteConnection sQLiteConnection = Storage.GetConnection(this.dbFilePath))
						{
							using (SQLiteCommand sQLiteCommand = new SQLiteCommand(sQLiteConnection))
							{
								sQLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", new object[]
								{
									"BrasaVikSnapShotStorage"
								});
								using (SQLiteDataAdapter sQLiteDataAdapter = new SQLiteDataAdapter(sQLiteCommand))
								{
									// Fill matches result columns to the declared ones by name.
									// ScanDate, VT_VALIDATION_RESULT and VT_THREATS_DETECTED are
									// not declared above, and the adapter's default schema
									// handling adds them as it loads.
									sQLiteDataAdapter.Fill(dataTable);
								}
							}
							result = dataTable;
						}
					}
				}
				catch (SQLiteException ex)
				{
					DeveloperLog.LogError("SQLException - [GetAllProcessesTable] - " + ex.Message + " " + ex.StackTrace);
					result = null;
				}
				return result;
			}
		}
		/// <summary>
		/// Deletes the row with the item's path and hash. Deleting a row that does not exist is not
		/// an error, and nothing reports whether a row was removed.
		/// </summary>
		public void RemoveProcess(ProcessItem item)
		{
			try
			{
				using (SQLiteConnection sQLiteConnection = Storage.GetConnection(this.dbFilePath))
				{
					using (SQLiteCommand sQLiteCommand = new SQLiteCommand(sQLiteConnection))
					{
						sQLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "DELETE from {0} WHERE {1}=@PROCESS_PATH AND {2}=@PROCESS_HASH", new object[]
						{
							"BrasaVikSnapShotStorage",
							"PROCESS_PATH",
							"PROCESS_HASH"
						});
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_PATH", item.ProcessPath);
						Storage.SetStringTypeCommandParameters(sQLiteCommand, "@PROCESS_HASH", item.ProcessHash);
						// The affected row count is discarded, so callers that need confirmation
						// must check with DoesProcessExists.
						sQLiteCommand.ExecuteNonQuery();
					}
				}
			}
			catch (SQLiteException ex)
			{
				DeveloperLog.LogError("[RemoveProcess] - " + ex.Message + " " + ex.StackTrace);
			}
		}
		/// <summary>
		/// Removes every row but keeps the table itself, so later AddProcess calls work without
		/// recreating it.
		/// </summary>
		public void ClearAll()
		{
			try
			{
				using (SQLiteConnection sQLiteConnection = Storage.GetConnection(this.dbFilePath))
				{
					using (SQLiteCommand sQLiteCommand = new SQLiteCommand(sQLiteConnection))
					{
						sQLiteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, "DELETE from {0}", new object[]
						{
							"BrasaVikSnapShotStorage"
						});
						// With no WHERE clause, every row is deleted in this one statement; a
						// SQLiteException is only logged, and callers are not told it failed.
						sQLiteCommand.ExecuteNonQuery();
					}
				}
			}
			catch (SQLiteException ex)
			{
				DeveloperLog.LogError("[ClearAll] - " + ex.Message + " " + ex.StackTrace);
			}
		}
	}
}
