/*
 * Produces the text of automatic fields from an AutoTextConfig: dates and times, counting serial
 * numbers, fixed text or the current user name, and values fetched over TCP, from serial ports,
 * from ODBC queries, from text or Excel files and from a keyboard dialog. PrepareForMarking
 * fetches or prompts for external values, checks them and caches them on the config. Evaluate then
 * joins prefix, core text and suffix from that cache; of the external sources it reads only files,
 * and only for a preview. Increment afterwards moves serial numbers and record indexes according
 * to the repeat count. The three calls share state only through the config: CurrentValue,
 * CurrentRepeat, the Last*Input fields and the prepared flags. The Many variants apply each call
 * across a list of fields in order.
 */
using ExcelDataReader;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Holds no instance state; everything that changes between calls lives on the AutoTextConfig
    /// passed in or in the static UIProvider.
    /// </summary>
    public static class AutoTextEngine
    {
        /// <summary>
        /// Used when a Time field has no format, and returned by NormalizeFormat for a blank
        /// format.
        /// </summary>
        public const string DefaultDateTimeFormat = "HH:mm:ss";
        /// <summary>
        /// Timeouts for TCP and serial reads: NormalizeCommunicationTimeout replaces a value of 0
        /// or less with the default and clamps the rest into 100..600000 ms.
        /// </summary>
        private const int DefaultCommunicationTimeoutMs = 3000;
        private const int MinCommunicationTimeoutMs = 100;
        private const int MaxCommunicationTimeoutMs = 600000;
        /// <summary>
        /// How long WaitForBufferedData keeps polling for more bytes after a chunk before it treats
        /// the response as complete.
        /// </summary>
        private const int CommunicationReadQuietMs = 100;
        /// <summary>
        /// A collected network or serial response is capped at 1 MiB; EnsureResponseWithinLimit
        /// throws once the buffer grows past it.
        /// </summary>
        private const int MaxCommunicationResponseBytes = 1024 * 1024;
        /// <summary>
        /// ODBC command timeouts, in seconds, use the same scheme: 0 or less becomes 30, and the
        /// result is kept in 1..600.
        /// </summary>
        private const int DefaultSqlCommandTimeoutSeconds = 30;
        private const int MaxSqlCommandTimeoutSeconds = 600;

        /// <summary>
        /// Turns percent-style tokens into .NET custom date/time specifiers. A blank format gives
        /// HH:mm:ss, and a format without any '%' passes through unchanged.
        /// </summary>
        public static string NormalizeFormat(string format)
        {
            if (string.IsNullOrWhiteSpace(format)) return DefaultDateTimeFormat;
            // Most replacements ignore case, so '%m' and '%M' both give the month and '%n' or '%N'
            // the minutes. Only '%Y' is case-sensitive, so '%y' gives a two-digit year, as '%2Y'
            // does. Example: '%Y-%m-%d %h:%n' becomes 'yyyy-MM-dd HH:mm'.
            if (!format.Contains("%", StringComparison.Ordinal)) return format;

            // Convert legacy format tokens to C# standard format
            return format
                .Replace("%2Y", "yy", StringComparison.OrdinalIgnoreCase)
                .Replace("%Y", "yyyy", StringComparison.Ordinal)
                .Replace("%y", "yy", StringComparison.OrdinalIgnoreCase)
                .Replace("%M", "MM", StringComparison.OrdinalIgnoreCase)
                .Replace("%m", "MM", StringComparison.OrdinalIgnoreCase)
                .Replace("%D", "dd", StringComparison.OrdinalIgnoreCase)
                .Replace("%d", "dd", StringComparison.OrdinalIgnoreCase)
                .Replace("%H", "HH", StringComparison.OrdinalIgnoreCase)
                .Replace("%h", "HH", StringComparison.OrdinalIgnoreCase)
                .Replace("%I", "hh", StringComparison.OrdinalIgnoreCase)
                .Replace("%i", "hh", StringComparison.OrdinalIgnoreCase)
                .Replace("%N", "mm", StringComparison.OrdinalIgnoreCase)
                .Replace("%n", "mm", StringComparison.OrdinalIgnoreCase)
                .Replace("%S", "ss", StringComparison.OrdinalIgnoreCase)
                .Replace("%s", "ss", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// External UI provider for keyboard input dialogs.
        /// Returns null if the user cancels.
        /// </summary>
        public static IAutoTextUIProvider? UIProvider { get; set; }

        /// <summary>
        /// Builds the display text from state already held on the config. Apart from the File
        /// preview it does not contact a device, server or database, so the network, serial and SQL
        /// kinds show whatever PrepareForMarking last stored. Prefix and Suffix wrap the core text
        /// for every listed kind except FixedText.
        /// </summary>
        public static string Evaluate(AutoTextConfig config)
        {
            // A null config gives an empty string instead of an exception, so a null entry adds
            // nothing to EvaluateMany.
            if (config == null) return "";

            string p = config.Prefix ?? "";
            string s = config.Suffix ?? "";
            string core;

            switch (config.Kind)
            {
                // For FixedText, Prefix is the text itself and Suffix is not added. When
                // UseCurrentUserName is set and the runtime reports a user name that is not blank,
                // that name replaces the text entirely.
                case AutoTextKind.FixedText:
                    if (config.UseCurrentUserName)
                    {
                        string currentUserName = TELVIBEX.Common.UserAccessRuntime.CurrentUserName;
                        if (!string.IsNullOrWhiteSpace(currentUserName))
                        {
                            return currentUserName;
                        }
                    }
                    return config.Prefix ?? "";
                case AutoTextKind.Date:
                    // Any exception from the offset or the formatting is shown as 'Format Error'.
                    // PrepareForMarking runs the same formatting without this catch, so there the
                    // error stops preparation.
                    try
                    {
                        // Date defaults to yyyy-MM-dd, applies the configured offset first and
                        // converts percent tokens before formatting.
                        string fmt = string.IsNullOrWhiteSpace(config.Format) ? "yyyy-MM-dd" : config.Format;
                        core = FormatDateTime(ApplyDateOffset(DateTime.Now, config), NormalizeFormat(fmt), config);
                    }
                    catch { core = "Format Error"; }
                    return p + core + s;
                case AutoTextKind.Time:
                    try
                    {
                        // Time defaults to HH:mm:ss and takes no offset.
                        string fmt = string.IsNullOrWhiteSpace(config.Format) ? DefaultDateTimeFormat : config.Format;
                        core = FormatTime(DateTime.Now, fmt, config);
                    }
                    catch { core = "Format Error"; }
                    return p + core + s;
                case AutoTextKind.SerialNumber:
                    // Shows CurrentValue in the configured radix, padded; only Increment,
                    // CheckReset and the filter skip move it.
                    core = FormatSerialValue(config.CurrentValue, config);
                    return p + core + s;
                case AutoTextKind.NetworkCommunication:
                    // Network, serial and SQL kinds only echo the value cached by the last
                    // PrepareForMarking. Before any read this is empty, which leaves just the
                    // prefix and suffix.
                    core = config.LastNetworkInput ?? "";
                    return p + core + s;
                case AutoTextKind.SerialCommunication:
                    core = config.LastSerialInput ?? "";
                    return p + core + s;
                case AutoTextKind.File:
                    // After ReadFileText the cached record is used, so the text matches what was
                    // checked. Once Increment clears HasPreparedFileInput, the file is read again
                    // as a preview at the current index, without moving past empty records.
                    core = config.HasPreparedFileInput ? config.LastFileInput ?? "" : GetFilePreview(config);
                    return p + core + s;
                case AutoTextKind.Keyboard:
                    // Keyboard text is shown after the fixed-count or substring rule is applied;
                    // an invalid range shows as empty instead of throwing.
                    core = FormatKeyboardInput(config, config.LastKeyboardInput ?? "");
                    return p + core + s;
                case AutoTextKind.SQLDatabase:
                    core = GetSqlText(config);
                    return p + core + s;
                // Kinds not handled above give an empty string without prefix or suffix.
                default: return "";
            }
        }

        /// <summary>
        /// Preview read for Evaluate: a missing file, an empty file or an out-of-range index falls
        /// back to the last cached file value instead of throwing.
        /// </summary>
        private static string GetFilePreview(AutoTextConfig config)
        {
            try
            {
                return ReadFileValue(config, movePastEmptyRecords: false);
            }
            catch
            {
                return config.LastFileInput ?? "";
            }
        }

        /// <summary>
        /// Prepared read used by PrepareForMarking. The flag and record count are cleared first so
        /// a failed read leaves nothing marked as prepared; LastFileInput keeps its old content
        /// when the read throws.
        /// </summary>
        private static void ReadFileText(AutoTextConfig config)
        {
            config.HasPreparedFileInput = false;
            config.LastFileRecordCount = 0;

            string value = ReadFileValue(config, movePastEmptyRecords: true);
            config.LastFileInput = value;
            config.HasPreparedFileInput = true;
        }

        /// <summary>
        /// Picks the file text for the current record. With movePastEmptyRecords true, the prepared
        /// path, it also writes back the record count, any looped-back index and the index of the
        /// first non-empty record found. With false it only reads, so previews leave the config
        /// unchanged.
        /// </summary>
        private static string ReadFileValue(AutoTextConfig config, bool movePastEmptyRecords)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            // In plain-text whole-file mode the raw file content is returned, line breaks
            // included, without splitting into records; Excel whole-file mode instead joins the
            // column values further down.
            if (!config.FileUseExcel && config.FileReadWholeFile)
            {
                string path = (config.FileName ?? "").Trim();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    throw new InvalidOperationException(Tr.F("AutoText_Error_TextFileMissing", path));
                }

                try
                {
                    return File.ReadAllText(path);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(Tr.F("AutoText_Error_TextFileRead", ex.Message), ex);
                }
            }

            // Both readers return one string per record: a line of text, or the chosen Excel
            // column's value for each data row.
            IReadOnlyList<string> records = config.FileUseExcel
                ? ReadExcelRecords(config)
                : ReadTextRecords(config);

            if (movePastEmptyRecords)
            {
                // Stored for Increment, which uses it to wrap or clamp CurrentValue after the
                // index moves.
                config.LastFileRecordCount = records.Count;
            }

            if (records.Count == 0)
            {
                throw new InvalidOperationException(config.FileUseExcel
                    ? Tr.T("AutoText_Error_NoExcelRows")
                    : Tr.T("AutoText_Error_NoTextRows"));
            }

            if (config.FileReadWholeFile)
            {
                return string.Join(Environment.NewLine, records);
            }

            // For the File kind, CurrentValue is the zero-based record index, while FileStartLine
            // is one-based.
            long index = config.CurrentValue;
            if (index < 0 || index >= records.Count)
            {
                if (!config.FileAutoLoop)
                {
                    throw new InvalidOperationException(Tr.F("AutoText_Error_RecordIndex", index + 1, records.Count));
                }

                // Out of range with looping on: a negative increment restarts from the last
                // record, and any other increment restarts from the start line clamped into range.
                // Example: 5 records, FileStartLine 9 and increment 1 give index 4.
                index = config.FileIncrement < 0
                    ? records.Count - 1
                    : Math.Clamp(config.FileStartLine - 1, 0, records.Count - 1);
                // Only the prepared path stores the corrected index.
                if (movePastEmptyRecords)
                {
                    config.CurrentValue = index;
                }
            }

            bool skipEmpty = config.FileSkipEmpty || (config.FileUseExcel && config.ExcelSkipEmpty);
            // Without skipping, or in a preview, an empty record is returned as it is;
            // ValidatePreparedMarkingValue later rejects a blank prepared value.
            if (!skipEmpty || !movePastEmptyRecords)
            {
                return records[(int)index] ?? "";
            }

            // Scans at most records.Count positions in increment steps (an increment of 0 counts
            // as 1), wrapping as above when looping is on and stopping at the edge when it is off.
            // Example: records '', ' ', 'A' with index 0 and increment 1: indexes 0 and 1 are
            // blank, index 2 returns 'A' and CurrentValue becomes 2.
            int increment = config.FileIncrement == 0 ? 1 : config.FileIncrement;
            long scanIndex = index;
            for (int scanned = 0; scanned < records.Count; scanned++)
            {
                string value = records[(int)scanIndex] ?? "";
                if (!string.IsNullOrWhiteSpace(value))
                {
                    config.CurrentValue = scanIndex;
                    return value;
                }

                long nextIndex = scanIndex + increment;
                if (nextIndex < 0 || nextIndex >= records.Count)
                {
                    if (!config.FileAutoLoop)
                    {
                        break;
                    }

                    nextIndex = increment < 0
                        ? records.Count - 1
                        : Math.Clamp(config.FileStartLine - 1, 0, records.Count - 1);
                }

                scanIndex = nextIndex;
            }

            // Reached when every scanned record was blank, or the scan hit the edge of the file
            // without looping.
            throw new InvalidOperationException(Tr.T("AutoText_Error_NoNonEmptyRecord"));
        }

        /// <summary>
        /// Reads every line of the text file. A blank or missing path and any read error become
        /// InvalidOperationException with a localized message.
        /// </summary>
        private static IReadOnlyList<string> ReadTextRecords(AutoTextConfig config)
        {
            string path = (config.FileName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new InvalidOperationException(Tr.F("AutoText_Error_TextFileMissing", path));
            }

            try
            {
                return File.ReadAllLines(path);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(Tr.F("AutoText_Error_TextFileRead", ex.Message), ex);
            }
        }

        /// <summary>
        /// Reads one column of an Excel sheet through ExcelDataReader. ExcelFileName takes
        /// precedence over FileName. The sheet is chosen by name or else the first table, and the
        /// column by name or else the first column.
        /// </summary>
        private static IReadOnlyList<string> ReadExcelRecords(AutoTextConfig config)
        {
            string path = !string.IsNullOrWhiteSpace(config.ExcelFileName)
                ? config.ExcelFileName.Trim()
                : (config.FileName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new InvalidOperationException(Tr.F("AutoText_Error_ExcelFileMissing", path));
            }

            try
            {
                // FileShare.ReadWrite allows the workbook to be read while another process still
                // has it open for writing.
                using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = ExcelReaderFactory.CreateReader(stream);
                // With ExcelFirstRowAsHeader, the first row supplies the column names that
                // ExcelColumnName is matched against and is not returned as a record; without it
                // the reader's own generated column names apply.
                var dataSet = reader.AsDataSet(new ExcelDataSetConfiguration
                {
                    ConfigureDataTable = _ => new ExcelDataTableConfiguration { UseHeaderRow = config.ExcelFirstRowAsHeader }
                });

                // A sheet name that does not exist gives null from the table collection and is
                // reported as a missing worksheet.
                DataTable? table = !string.IsNullOrWhiteSpace(config.ExcelSheetName)
                    ? dataSet.Tables[config.ExcelSheetName]
                    : dataSet.Tables.Count > 0 ? dataSet.Tables[0] : null;
                if (table == null)
                {
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(config.ExcelSheetName)
                        ? Tr.T("AutoText_Error_NoWorksheet")
                        : Tr.F("AutoText_Error_WorksheetMissing", config.ExcelSheetName));
                }
                if (table.Columns.Count == 0)
                {
                    throw new InvalidOperationException(Tr.T("AutoText_Error_NoColumns"));
                }

                DataColumn column;
                if (string.IsNullOrWhiteSpace(config.ExcelColumnName))
                {
                    column = table.Columns[0];
                }
                else if (table.Columns.Contains(config.ExcelColumnName))
                {
                    column = table.Columns[config.ExcelColumnName];
                }
                else
                {
                    throw new InvalidOperationException(Tr.F("AutoText_Error_ColumnMissing", config.ExcelColumnName));
                }

                // Null cells become empty strings; other values are converted with the invariant
                // culture, so numbers use '.' as the decimal separator.
                return table.Rows.Cast<DataRow>()
                    .Select(row => row.IsNull(column) ? "" : Convert.ToString(row[column], CultureInfo.InvariantCulture) ?? "")
                    .ToArray();
            }
            catch (InvalidOperationException)
            {
                // The localized errors raised above are rethrown unchanged; only other failures,
                // such as an unreadable workbook, are wrapped with the ExcelRead message.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(Tr.F("AutoText_Error_ExcelRead", ex.Message), ex);
            }
        }

        /// <summary>
        /// The SQL text is cached by ReadSqlText; Evaluate never queries the database itself.
        /// </summary>
        private static string GetSqlText(AutoTextConfig config)
        {
            return config.LastSqlInput ?? "";
        }

        /// <summary>
        /// Applies the keyboard rule to raw input. FixedCount only checks the length and returns
        /// the whole input. The substring mode takes KeyboardLength characters starting at the
        /// one-based KeyboardStartIndex. With throwOnInvalid false, a failed length check is
        /// ignored and a bad range returns an empty string.
        /// </summary>
        internal static string FormatKeyboardInput(AutoTextConfig config, string input, bool throwOnInvalid = false)
        {
            input ??= "";
            if (config == null || config.KeyboardMode == KeyboardInputMode.None) return input;

            if (config.KeyboardMode == KeyboardInputMode.FixedCount)
            {
                // A configured count below 1 counts as 1.
                int expected = Math.Max(1, config.KeyboardFixedCount);
                if (config.KeyboardCheckCount && input.Length != expected)
                {
                    if (throwOnInvalid)
                    {
                        throw new InvalidOperationException(Tr.F("AutoText_Error_KeyboardLength", expected, input.Length));
                    }
                }
                return input;
            }

            int start = config.KeyboardStartIndex;
            int length = config.KeyboardLength;
            // The range is valid when start >= 1, length >= 1 and start - 1 + length <=
            // input.Length; the check is written as a subtraction so the two configured values are
            // never added. Example: input 'ABCDEF' with start 2 and length 3 gives 'BCD'; start 5
            // and length 3 fail because 4 > 3.
            if (start < 1 || length < 1 || start - 1 > input.Length - length)
            {
                if (throwOnInvalid)
                {
                    throw new InvalidOperationException(Tr.F("AutoText_Error_KeyboardRange", start, length, input.Length));
                }
                return "";
            }
            return input.Substring(start - 1, length);
        }

        /// <summary>
        /// Runs the query and caches the chosen row. The flags are cleared first so a failed query
        /// leaves no earlier value marked as prepared; LastSqlInput keeps its old value when
        /// QuerySqlText throws.
        /// </summary>
        private static void ReadSqlText(AutoTextConfig config)
        {
            config.HasPreparedSqlInput = false;
            config.LastSqlRecordCount = 0;
            config.LastSqlInput = QuerySqlText(config, out int recordCount);
            config.LastSqlRecordCount = recordCount;
            config.HasPreparedSqlInput = true;
        }

        private static string QuerySqlText(AutoTextConfig config, out int recordCount)
        {
            IReadOnlyList<string> rows = QuerySqlRows(config);
            return SelectSqlText(config, rows, out recordCount);
        }

        /// <summary>
        /// Chooses the text from first-column values that were already fetched. recordCount is the
        /// number of rows received; a null list counts as none and throws.
        /// </summary>
        internal static string SelectSqlText(AutoTextConfig config, IReadOnlyList<string> rows, out int recordCount)
        {
            rows ??= Array.Empty<string>();
            recordCount = rows.Count;
            if (rows.Count == 0)
            {
                throw new InvalidOperationException(Tr.T("AutoText_Error_SqlNoRows"));
            }

            // Whole-result mode joins every row with newlines and fails only when the joined text
            // is blank.
            if (config.SqlReadWholeFile)
            {
                string allText = string.Join(Environment.NewLine, rows);
                if (string.IsNullOrWhiteSpace(allText))
                {
                    throw new InvalidOperationException(Tr.T("AutoText_Error_SqlAllEmpty"));
                }
                return allText;
            }

            // CurrentValue is the zero-based row index. Out of range with looping on: a negative
            // index moves to the last row, and a too-large one moves to SqlStartLine (one-based)
            // clamped into range; the corrected index is stored. Example: 3 rows, index 3 and
            // SqlStartLine 1 give index 0.
            long index = config.CurrentValue;
            if (index < 0 || index >= rows.Count)
            {
                if (!config.SqlAutoLoop)
                {
                    throw new InvalidOperationException(Tr.T("AutoText_Error_SqlRowRange"));
                }

                index = index < 0 ? rows.Count - 1 : Math.Clamp(config.SqlStartLine - 1, 0, rows.Count - 1);
                config.CurrentValue = index;
            }

            string value = rows[(int)index] ?? "";
            // Unlike the File kind, an empty row is not skipped: it throws with its one-based row
            // number.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(Tr.F("AutoText_Error_SqlRowEmpty", index + 1));
            }
            return value;
        }

        /// <summary>
        /// Opens an ODBC connection, runs the command and collects the first column of each result
        /// row as text, converted with the current culture. The connection, command and reader are
        /// disposed when the method exits.
        /// </summary>
        private static List<string> QuerySqlRows(AutoTextConfig config)
        {
            string command = GetSqlCommandText(config);
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new InvalidOperationException(Tr.T("AutoText_Error_SqlCommandEmpty"));
            }

            var rows = new List<string>();
            using var connection = new OdbcConnection(BuildOdbcConnectionString(config));
            connection.Open();
            using var sqlCommand = connection.CreateCommand();
            sqlCommand.CommandText = command;
            sqlCommand.CommandTimeout = NormalizeSqlCommandTimeout(config.SqlCommandTimeoutSeconds);
            using var reader = sqlCommand.ExecuteReader();
            while (reader.Read())
            {
                // A row with no fields still adds an empty entry, so row indexes stay aligned with
                // the result set.
                if (reader.FieldCount == 0)
                {
                    rows.Add("");
                    continue;
                }

                rows.Add(reader.IsDBNull(0) ? "" : Convert.ToString(reader.GetValue(0), CultureInfo.CurrentCulture) ?? "");
            }

            return rows;
        }

        /// <summary>
        /// Builds the ODBC connection string. If SqlDatabaseFile already looks like a connection
        /// string, it is used as written, with credentials added only where absent. Otherwise
        /// SqlServer either names a DSN as 'DSN=name' or is passed as Server next to the required
        /// driver name, and the database value goes into Database, Dbq or DefaultDir depending on
        /// the driver family.
        /// </summary>
        internal static string BuildOdbcConnectionString(AutoTextConfig config)
        {
            string database = (config.SqlDatabaseFile ?? "").Trim();
            if (LooksLikeOdbcConnectionString(database))
            {
                var custom = new OdbcConnectionStringBuilder { ConnectionString = database };
                AddCredentialsIfMissing(custom, config);
                return custom.ConnectionString;
            }

            string driver = (config.SqlDriver ?? "").Trim();
            string server = (config.SqlServer ?? "").Trim();
            // Example: SqlServer 'DSN=Plant' writes Dsn=Plant and no Driver or Server key; an
            // empty name after the prefix throws.
            bool useDsn = server.StartsWith("DSN=", StringComparison.OrdinalIgnoreCase);
            string dsn = useDsn ? server.Substring(4).Trim() : "";
            if (useDsn && string.IsNullOrWhiteSpace(dsn))
            {
                throw new InvalidOperationException(Tr.T("AutoText_Error_DsnEmpty"));
            }
            if (!useDsn && string.IsNullOrWhiteSpace(driver))
            {
                throw new InvalidOperationException(Tr.T("AutoText_Error_SqlDriverEmpty"));
            }

            var builder = new OdbcConnectionStringBuilder();
            if (useDsn)
            {
                builder["Dsn"] = dsn;
            }
            else
            {
                builder.Driver = driver;
            }
            if (!useDsn && !string.IsNullOrWhiteSpace(server))
            {
                builder["Server"] = server;
            }

            if (!string.IsNullOrWhiteSpace(database))
            {
                // Text and dBase drivers treat a folder as the database. When the value is an
                // existing file, its directory is used for Dbq and DefaultDir, and
                // GetSqlCommandText later takes the file name as the table. Example: Text driver
                // and an existing 'data\orders.csv' give Dbq=data and DefaultDir=data.
                bool directoryBasedDriver = IsDirectoryBasedOdbcDriver(driver);
                string dataSource = database;
                if (directoryBasedDriver && File.Exists(database))
                {
                    dataSource = Path.GetDirectoryName(database) ?? database;
                }

                // DSN connections, and driver names containing SQL Server, MySQL, MariaDB, Postgre
                // or Oracle, get a Database key; every other driver gets Dbq.
                if (useDsn || IsRelationalOdbcDriver(driver))
                {
                    builder["Database"] = database;
                }
                else
                {
                    builder["Dbq"] = dataSource;
                }

                if (directoryBasedDriver)
                {
                    builder["DefaultDir"] = dataSource;
                }
            }

            AddCredentialsIfMissing(builder, config);

            return builder.ConnectionString;
        }

        /// <summary>
        /// Adds Uid and Pwd from the config only when no equivalent key is present yet, so
        /// credentials written into a custom connection string take precedence over the separate
        /// fields.
        /// </summary>
        private static void AddCredentialsIfMissing(OdbcConnectionStringBuilder builder, AutoTextConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config.SqlUserId) &&
                !ContainsConnectionKey(builder, "Uid", "User ID", "UserID", "Username"))
            {
                builder["Uid"] = config.SqlUserId;
            }
            if (!string.IsNullOrWhiteSpace(config.SqlPassword) &&
                !ContainsConnectionKey(builder, "Pwd", "Password"))
            {
                builder["Pwd"] = config.SqlPassword;
            }
        }

        /// <summary>
        /// Compares every existing key against the alias list, ignoring case.
        /// </summary>
        private static bool ContainsConnectionKey(OdbcConnectionStringBuilder builder, params string[] candidates)
        {
            foreach (string key in builder.Keys)
            {
                if (candidates.Any(candidate => string.Equals(key, candidate, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists driver names registered as installed under the ODBC drivers key of both
        /// LocalMachine and CurrentUser, read in the registry view matching the process bitness,
        /// with duplicates removed and sorted ignoring case. Any exception gives an empty list.
        /// </summary>
        public static IReadOnlyList<string> GetInstalledOdbcDriverNames()
        {
            try
            {
                var names = new List<string>();
                RegistryView view = Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32;
                AddOdbcDriverNames(RegistryHive.LocalMachine, view, names);
                AddOdbcDriverNames(RegistryHive.CurrentUser, view, names);
                return names
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        private static void AddOdbcDriverNames(RegistryHive hive, RegistryView view, ICollection<string> names)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? driversKey = baseKey.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers");
            if (driversKey == null)
            {
                return;
            }

            foreach (string name in driversKey.GetValueNames())
            {
                // Only entries whose data is the string 'Installed', in any case, are kept.
                string status = Convert.ToString(driversKey.GetValue(name), CultureInfo.InvariantCulture) ?? "";
                if (status.Equals("Installed", StringComparison.OrdinalIgnoreCase))
                {
                    names.Add(name);
                }
            }
        }

        /// <summary>
        /// An explicit SqlCommand wins. Without one, a default SELECT * is built only for Text and
        /// dBase drivers that point at an existing file; every other case returns empty, which the
        /// callers report as a missing query.
        /// </summary>
        private static string GetSqlCommandText(AutoTextConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config.SqlCommand))
            {
                return config.SqlCommand.Trim();
            }

            string database = (config.SqlDatabaseFile ?? "").Trim();
            if (string.IsNullOrWhiteSpace(database))
            {
                return "";
            }

            string driver = config.SqlDriver ?? "";
            if (IsTextOdbcDriver(driver) && File.Exists(database))
            {
                // The Text driver's table is the file name with its extension, and a dBase table
                // is the name without it. ']' is doubled so it stays inside the bracketed
                // identifier. Example: 'a]b.csv' gives SELECT * FROM [a]]b.csv].
                return "SELECT * FROM [" + Path.GetFileName(database).Replace("]", "]]") + "]";
            }
            if (IsDBaseOdbcDriver(driver) && File.Exists(database))
            {
                return "SELECT * FROM [" + Path.GetFileNameWithoutExtension(database).Replace("]", "]]") + "]";
            }

            return "";
        }

        private static bool IsDirectoryBasedOdbcDriver(string driver)
        {
            return IsTextOdbcDriver(driver) || IsDBaseOdbcDriver(driver);
        }

        /// <summary>
        /// True only for values that contain '=' and also contain ';' or start with DSN= or
        /// Driver=; a plain file path therefore goes through the builder path below.
        /// </summary>
        private static bool LooksLikeOdbcConnectionString(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || !value.Contains('='))
            {
                return false;
            }
            return value.Contains(';') ||
                value.StartsWith("DSN=", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("Driver=", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Driver families are recognized by a substring of the driver name, ignoring case.
        /// </summary>
        private static bool IsTextOdbcDriver(string driver)
        {
            return (driver ?? "").IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (driver ?? "").IndexOf("texto", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsDBaseOdbcDriver(string driver)
        {
            return (driver ?? "").IndexOf("dBase", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsRelationalOdbcDriver(string driver)
        {
            driver ??= "";
            return driver.IndexOf("SQL Server", StringComparison.OrdinalIgnoreCase) >= 0 ||
                driver.IndexOf("MySQL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                driver.IndexOf("MariaDB", StringComparison.OrdinalIgnoreCase) >= 0 ||
                driver.IndexOf("Postgre", StringComparison.OrdinalIgnoreCase) >= 0 ||
                driver.IndexOf("Oracle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Radix conversion for long values, including negative ones
        private static string ToRadixString(long value, int radix, string customChars)
        {
            // For radixes other than 0, 8, 10 and 16, digits come from this 36-symbol table, so
            // radix 2 uses '0' and '1'. Radix 0 means custom symbols, and their count sets the
            // base.
            const string standardChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string chars = standardChars;
            int actualRadix = radix;

            if (radix == 0) // Custom
            {
                chars = customChars;
                // Empty custom symbols fall back to decimal digits. Example: custom 'AB' is base
                // 2, so 5 becomes 'BAB'.
                if (string.IsNullOrEmpty(chars)) chars = "0123456789";
                actualRadix = chars.Length;
            }
            else if (radix == 8) chars = "01234567";
            else if (radix == 16) chars = "0123456789ABCDEF";
            else if (radix == 10) chars = "0123456789";

            // A base of 1 or less cannot be written positionally, so the plain decimal text is
            // returned.
            if (actualRadix <= 1) return value.ToString();
            if (value == 0) return chars[0].ToString();

            StringBuilder sb = new StringBuilder();
            // Gets the magnitude without negating long.MinValue directly: -(value + 1) always fits
            // in a long, and for long.MinValue the final + 1, under unchecked arithmetic, wraps to
            // long.MinValue, whose ulong cast is 2^63.
            ulong val = (ulong)(value < 0 ? -(value + 1) + 1 : value);
            while (val > 0)
            {
                // Digits come out least significant first and are inserted at the front. Example:
                // 255 in radix 16 gives 'F', then 'F', so 'FF'.
                sb.Insert(0, chars[(int)(val % (ulong)actualRadix)]);
                val /= (ulong)actualRadix;
            }
            if (value < 0) sb.Insert(0, '-');

            return sb.ToString();
        }

        /// <summary>
        /// Pads only the digits and keeps a minus sign in front. Example: -5 with Digits 4 and
        /// padding '0' gives '-0005'. Values already longer than Digits are not cut.
        /// </summary>
        private static string FormatSerialValue(long value, AutoTextConfig config)
        {
            string res = ToRadixString(value, config.Radix, config.CustomRadixChars);
            if (config.Digits > 0)
            {
                char paddingChar = GetSerialPaddingCharacter(config);
                string sign = "";
                if (res.Length > 0 && res[0] == '-')
                {
                    sign = "-";
                    res = res.Substring(1);
                }
                return sign + res.PadLeft(config.Digits, paddingChar);
            }
            return res;
        }

        /// <summary>
        /// Unless the padding is literal, a padding character that is not a digit of the current
        /// radix is replaced by that radix's first digit. Example: radix 16 with padding 'X' pads
        /// with '0'. Radixes other than 0, 8 and 16 are checked against the decimal digits.
        /// </summary>
        public static char GetSerialPaddingCharacter(AutoTextConfig config)
        {
            // An empty PaddingChar means '0'; of a longer string only the first character is used.
            char configured = string.IsNullOrEmpty(config.PaddingChar) ? '0' : config.PaddingChar[0];
            if (config.SerialPaddingIsLiteral)
            {
                return configured;
            }

            string standardChars = config.Radix switch
            {
                0 => string.IsNullOrEmpty(config.CustomRadixChars) ? "0123456789" : config.CustomRadixChars,
                8 => "01234567",
                16 => "0123456789ABCDEF",
                _ => "0123456789",
            };
            return standardChars.IndexOf(configured) >= 0 ? configured : standardChars[0];
        }

        /// <summary>
        /// Gets a field ready for the next mark and throws when it cannot produce usable text. The
        /// steps run in this order: serial reset and filter skip, a trial of the date or time
        /// format, external reads, the keyboard prompt, then the blank-value check, so the final
        /// check sees the newly stored values.
        /// </summary>
        public static void PrepareForMarking(AutoTextConfig config)
        {
            if (config == null) return;

            // CheckReset returns at once for every kind except SerialNumber.
            CheckReset(config);
            if (config.Kind == AutoTextKind.SerialNumber)
            {
                // A reset can land on a filtered start value, so the filter skip runs after it.
                EnsureCurrentSerialIsNotFiltered(config);
            }

            if (config.Kind == AutoTextKind.Date)
            {
                string fmt = string.IsNullOrWhiteSpace(config.Format) ? "yyyy-MM-dd" : config.Format;
                // Validate the configured date/time text expression.
                FormatDateTime(ApplyDateOffset(DateTime.Now, config), NormalizeFormat(fmt), config);
            }
            if (config.Kind == AutoTextKind.Time)
            {
                string fmt = string.IsNullOrWhiteSpace(config.Format) ? DefaultDateTimeFormat : config.Format;
                // The formatting runs only so it can throw; unlike in Evaluate, nothing here
                // catches the exception.
                FormatTime(DateTime.Now, fmt, config);
            }
            if (config.Kind == AutoTextKind.NetworkCommunication)
            {
                ReadNetworkText(config);
            }
            if (config.Kind == AutoTextKind.SerialCommunication)
            {
                ReadSerialText(config);
            }
            if (config.Kind == AutoTextKind.SQLDatabase)
            {
                ReadSqlText(config);
            }
            if (config.Kind == AutoTextKind.File)
            {
                ReadFileText(config);
            }
            // The dialog appears only at the start of a repeat cycle; while CurrentRepeat is above
            // 0 the stored input is reused for the remaining repeats.
            if (config.Kind == AutoTextKind.Keyboard && config.CurrentRepeat == 0)
            {
                if (UIProvider == null)
                {
                    throw new InvalidOperationException(Tr.T("AutoText_Error_KeyboardUiUnavailable"));
                }
                // A null result means the user cancelled, which gets its own exception type. The
                // input is checked with throwOnInvalid before it is stored, so rejected input
                // never replaces the previous value.
                string? input = UIProvider.RequestKeyboardInput(config);
                if (input == null)
                {
                    throw new AutoTextInputCanceledException();
                }
                FormatKeyboardInput(config, input, true);
                config.LastKeyboardInput = input;
            }
            ValidatePreparedMarkingValue(config);
        }

        /// <summary>
        /// Kinds that map to null here are not checked. For the rest, a value that is empty or
        /// whitespace after processing stops preparation. For FixedText with the user name,
        /// Evaluate falls back to Prefix, so only a blank name together with a blank prefix fails.
        /// </summary>
        private static void ValidatePreparedMarkingValue(AutoTextConfig config)
        {
            string? processedValue = config.Kind switch
            {
                AutoTextKind.NetworkCommunication => config.LastNetworkInput,
                AutoTextKind.SerialCommunication => config.LastSerialInput,
                AutoTextKind.File => config.LastFileInput,
                AutoTextKind.Keyboard => FormatKeyboardInput(config, config.LastKeyboardInput, true),
                AutoTextKind.SQLDatabase => config.LastSqlInput,
                AutoTextKind.FixedText when config.UseCurrentUserName => Evaluate(config),
                _ => null
            };

            if (processedValue != null && string.IsNullOrWhiteSpace(processedValue))
            {
                throw new InvalidOperationException(Tr.F("AutoText_Error_NoProcessableContent", GetKindDisplayName(config.Kind)));
            }
        }

        private static string GetKindDisplayName(AutoTextKind kind)
        {
            return kind switch
            {
                AutoTextKind.NetworkCommunication => Tr.T("AutoText_Kind_Network"),
                AutoTextKind.SerialCommunication => Tr.T("AutoText_Kind_Serial"),
                AutoTextKind.File => Tr.T("AutoText_Kind_File"),
                AutoTextKind.Keyboard => Tr.T("AutoText_Kind_Keyboard"),
                AutoTextKind.SQLDatabase => Tr.T("AutoText_Kind_Sql"),
                AutoTextKind.FixedText => Tr.T("AutoText_Kind_CurrentUser"),
                _ => Tr.T("AutoText_Kind_Default")
            };
        }

        /// <summary>
        /// Checks settings without contacting any device or database. Network needs an address, a
        /// port in 1..65535 and a positive timeout. Serial needs a port name, a positive baud rate
        /// and timeout, 5 to 8 data bits and stop bits coded 1, 15 (one and a half) or 2. SQL needs
        /// a connection string that can be built and a query.
        /// </summary>
        public static void ValidateExternalSourceConfiguration(AutoTextConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            if (config.Kind == AutoTextKind.NetworkCommunication)
            {
                if (string.IsNullOrWhiteSpace(config.NetworkAddress))
                    throw new InvalidOperationException(Tr.T("AutoText_Error_NetworkIpEmpty"));
                if (config.NetworkPort <= 0 || config.NetworkPort > 65535)
                    throw new InvalidOperationException(Tr.F("AutoText_Error_NetworkPort", config.NetworkPort));
                if (config.NetworkTimeoutMs <= 0) throw new InvalidOperationException(Tr.T("AutoText_Error_NetworkTimeout"));
                GetNetworkEncoding(config);
            }
            else if (config.Kind == AutoTextKind.SerialCommunication)
            {
                if (string.IsNullOrWhiteSpace(config.SerialPortName))
                    throw new InvalidOperationException(Tr.T("AutoText_Error_SerialPortEmpty"));
                if (config.SerialBaudRate <= 0) throw new InvalidOperationException(Tr.T("AutoText_Error_BaudRate"));
                if (config.SerialDataBits < 5 || config.SerialDataBits > 8)
                    throw new InvalidOperationException(Tr.T("AutoText_Error_DataBits"));
                if (config.SerialStopBits is not (1 or 15 or 2))
                    throw new InvalidOperationException(Tr.T("AutoText_Error_StopBits"));
                if (config.SerialTimeoutMs <= 0) throw new InvalidOperationException(Tr.T("AutoText_Error_SerialTimeout"));
            }
            else if (config.Kind == AutoTextKind.SQLDatabase)
            {
                // Called only for its exceptions, such as an empty DSN name or a missing driver.
                BuildOdbcConnectionString(config);
                if (string.IsNullOrWhiteSpace(GetSqlCommandText(config)))
                    throw new InvalidOperationException(Tr.T("AutoText_Error_SqlQueryEmpty"));
                if (config.SqlCommandTimeoutSeconds <= 0)
                    throw new InvalidOperationException(Tr.T("AutoText_Error_SqlTimeout"));
            }
        }

        /// <summary>
        /// Sends NetworkCommand over a new TCP connection and stores the trimmed reply in
        /// LastNetworkInput. Any failure, including a timeout, is rethrown as
        /// InvalidOperationException naming the address, port and command.
        /// </summary>
        private static void ReadNetworkText(AutoTextConfig config)
        {
            string address = (config.NetworkAddress ?? "").Trim();
            if (string.IsNullOrWhiteSpace(address))
            {
                throw new InvalidOperationException(Tr.T("AutoText_Error_NetworkIpEmpty"));
            }

            int port = config.NetworkPort;
            if (port <= 0 || port > 65535)
            {
                throw new InvalidOperationException(Tr.F("AutoText_Error_NetworkPort", port));
            }

            Encoding encoding = GetNetworkEncoding(config);
            string command = config.NetworkCommand ?? "";
            if (config.NetworkAppendNewLine)
            {
                // With NetworkAppendNewLine an empty command still sends CR LF; without it, an
                // empty command sends nothing and the method only waits for data.
                command += "\r\n";
            }

            byte[] sendBytes = encoding.GetBytes(command);
            int timeoutMs = NormalizeCommunicationTimeout(config.NetworkTimeoutMs);
            try
            {
                using var client = new TcpClient();
                // The connect task is waited on with the normalized timeout; GetResult then
                // rethrows a connection error directly rather than wrapped in an
                // AggregateException.
                Task connectTask = client.ConnectAsync(address, port);
                if (!connectTask.Wait(timeoutMs))
                {
                    throw new TimeoutException(Tr.F("AutoText_Error_ConnectTimeout", timeoutMs));
                }
                connectTask.GetAwaiter().GetResult();
                client.ReceiveTimeout = timeoutMs;
                client.SendTimeout = timeoutMs;

                using NetworkStream stream = client.GetStream();
                stream.ReadTimeout = timeoutMs;
                stream.WriteTimeout = timeoutMs;
                if (sendBytes.Length > 0)
                {
                    stream.Write(sendBytes, 0, sendBytes.Length);
                }

                // An empty reply is reported as a read timeout.
                byte[] response = ReadNetworkResponse(stream, timeoutMs);
                if (response.Length == 0)
                {
                    throw new TimeoutException(Tr.F("AutoText_Error_ReadTimeout", timeoutMs));
                }
                // Trailing NUL, CR and LF characters are removed after decoding, so a reply that
                // ends in a line break gives just the text; leading characters and inner line
                // breaks stay.
                config.LastNetworkInput = encoding.GetString(response)
                    .TrimEnd('\0', '\r', '\n');
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(Tr.F("AutoText_Error_NetworkFailure", address, port, config.NetworkCommand, ex.Message), ex);
            }
        }

        /// <summary>
        /// Collects reply bytes until a chunk holds CR or LF, the peer closes, a read times out, no
        /// more data arrives within the 100 ms quiet window, or the overall deadline passes.
        /// Whatever has been read by then is returned, possibly nothing.
        /// </summary>
        private static byte[] ReadNetworkResponse(NetworkStream stream, int timeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            byte[] chunk = new byte[8192];
            using var ms = new MemoryStream();
            while (DateTime.UtcNow < deadline)
            {
                // Each read waits only for the time left before the shared deadline.
                stream.ReadTimeout = RemainingTimeoutMs(deadline);
                int read;
                try
                {
                    read = stream.Read(chunk, 0, chunk.Length);
                }
                catch (IOException)
                {
                    // A read timeout arrives as IOException and ends the loop with the bytes
                    // gathered so far.
                    break;
                }
                if (read <= 0) break;
                ms.Write(chunk, 0, read);
                EnsureResponseWithinLimit(ms);
                // Only the newest chunk is searched; bytes after the terminator in the same chunk
                // are kept.
                if (ContainsLineTerminator(chunk, read)) break;
                if (!WaitForBufferedData(() => stream.DataAvailable, deadline)) break;
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Serial counterpart of ReadNetworkText: opens the port, sends SerialCommand, reads until
        /// the same stop conditions and stores the trimmed text in LastSerialInput. SerialUnicode
        /// selects UTF-16LE; otherwise ASCII is used.
        /// </summary>
        private static void ReadSerialText(AutoTextConfig config)
        {
            string portName = (config.SerialPortName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(portName))
            {
                throw new InvalidOperationException(Tr.T("AutoText_Error_SerialPortEmpty"));
            }

            var encoding = config.SerialUnicode ? Encoding.Unicode : Encoding.ASCII;
            var sendBytes = encoding.GetBytes(config.SerialCommand ?? "");
            int timeoutMs = NormalizeCommunicationTimeout(config.SerialTimeoutMs);
            try
            {
                // The baud rate falls back to 115200 when it is not positive, and data bits are
                // clamped to 5..8, so the port still opens with usable values when validation was
                // skipped.
                using var port = new SerialPort(
                    portName,
                    config.SerialBaudRate <= 0 ? 115200 : config.SerialBaudRate,
                    ParseSerialParity(config.SerialParity),
                    Math.Clamp(config.SerialDataBits, 5, 8),
                    ParseSerialStopBits(config.SerialStopBits))
                {
                    Encoding = encoding,
                    ReadTimeout = timeoutMs,
                    WriteTimeout = timeoutMs
                };

                port.Open();
                // An empty command sends nothing, and the port is then only listened to.
                if (sendBytes.Length > 0)
                {
                    port.Write(sendBytes, 0, sendBytes.Length);
                }

                byte[] response = ReadSerialResponse(port, timeoutMs);
                if (response.Length == 0)
                {
                    throw new TimeoutException(Tr.F("AutoText_Error_ReadTimeout", timeoutMs));
                }

                config.LastSerialInput = encoding.GetString(response)
                    .TrimEnd('\0', '\r', '\n');
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(Tr.F("AutoText_Error_SerialFailure", portName, config.SerialCommand, ex.Message), ex);
            }
        }

        /// <summary>
        /// Same loop as ReadNetworkResponse; here a read timeout arrives as TimeoutException.
        /// </summary>
        private static byte[] ReadSerialResponse(SerialPort port, int timeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            byte[] chunk = new byte[8192];
            using var ms = new MemoryStream();
            while (DateTime.UtcNow < deadline)
            {
                port.ReadTimeout = RemainingTimeoutMs(deadline);
                int read;
                try
                {
                    // When bytes are buffered, at most that many are requested; otherwise a full
                    // chunk is requested and Read waits for data or the timeout.
                    int readLength = port.BytesToRead > 0
                        ? Math.Min(chunk.Length, port.BytesToRead)
                        : chunk.Length;
                    read = port.Read(chunk, 0, readLength);
                }
                catch (TimeoutException)
                {
                    break;
                }
                if (read <= 0) break;
                ms.Write(chunk, 0, read);
                EnsureResponseWithinLimit(ms);
                if (ContainsLineTerminator(chunk, read)) break;
                if (!WaitForBufferedData(() => port.BytesToRead > 0, deadline)) break;
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Example: 0 becomes 3000, 50 becomes 100 and 1,000,000 becomes 600,000.
        /// </summary>
        private static int NormalizeCommunicationTimeout(int timeoutMs)
        {
            if (timeoutMs <= 0)
            {
                timeoutMs = DefaultCommunicationTimeoutMs;
            }
            return Math.Clamp(timeoutMs, MinCommunicationTimeoutMs, MaxCommunicationTimeoutMs);
        }

        /// <summary>
        /// Maps spelling variants to one of the three supported names after trimming, turning '_'
        /// into '-' and upper-casing. Example: ' utf_8 ' gives 'UTF-8' and 'unicode' gives
        /// 'UTF-16LE'. Null or unknown names give UTF-16LE when the legacy Unicode flag is set, and
        /// ASCII otherwise.
        /// </summary>
        public static string NormalizeNetworkEncodingName(string? value, bool legacyUnicode = false)
        {
            return value?.Trim().Replace("_", "-").ToUpperInvariant() switch
            {
                "UTF8" or "UTF-8" => "UTF-8",
                "UTF16" or "UNICODE" or "UTF-16" or "UTF-16LE" => "UTF-16LE",
                "ASCII" => "ASCII",
                _ => legacyUnicode ? "UTF-16LE" : "ASCII"
            };
        }

        /// <summary>
        /// UTF-8 is created without a byte order mark; UTF-16LE uses Encoding.Unicode.
        /// </summary>
        internal static Encoding GetNetworkEncoding(AutoTextConfig config)
        {
            string normalized = NormalizeNetworkEncodingName(config.NetworkEncodingName, config.NetworkUnicode);
            return normalized switch
            {
                "UTF-8" => new UTF8Encoding(false),
                "UTF-16LE" => Encoding.Unicode,
                _ => Encoding.ASCII
            };
        }

        /// <summary>
        /// The normalized names that NormalizeNetworkEncodingName can return.
        /// </summary>
        public static IReadOnlyList<string> SupportedNetworkEncodings { get; } =
            ["ASCII", "UTF-8", "UTF-16LE"];

        /// <summary>
        /// Example: 0 becomes 30 and 900 becomes 600.
        /// </summary>
        private static int NormalizeSqlCommandTimeout(int timeoutSeconds)
        {
            if (timeoutSeconds <= 0)
            {
                timeoutSeconds = DefaultSqlCommandTimeoutSeconds;
            }
            return Math.Clamp(timeoutSeconds, 1, MaxSqlCommandTimeoutSeconds);
        }

        /// <summary>
        /// Rounds the time left up to whole milliseconds and never returns less than 1, so a
        /// deadline that has passed still gives a minimal positive timeout instead of zero or a
        /// negative value.
        /// </summary>
        private static int RemainingTimeoutMs(DateTime deadline)
        {
            int remaining = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
            return Math.Max(1, remaining);
        }

        /// <summary>
        /// Polls every 10 ms for up to 100 ms, or until the deadline if that comes first, and ends
        /// with one last check. True means more data is waiting and the caller reads again; false
        /// ends the response.
        /// </summary>
        private static bool WaitForBufferedData(Func<bool> hasData, DateTime deadline)
        {
            DateTime quietUntil = DateTime.UtcNow.AddMilliseconds(CommunicationReadQuietMs);
            while (DateTime.UtcNow < quietUntil && DateTime.UtcNow < deadline)
            {
                if (hasData())
                {
                    return true;
                }
                Thread.Sleep(10);
            }
            return hasData();
        }

        /// <summary>
        /// Only the first count bytes are examined, because the rest of the reused buffer still
        /// holds older data.
        /// </summary>
        private static bool ContainsLineTerminator(byte[] buffer, int count)
        {
            for (int index = 0; index < count; index++)
            {
                if (buffer[index] is (byte)'\r' or (byte)'\n')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checked after each write, so the buffer can pass the limit by at most one chunk before
        /// the exception is thrown.
        /// </summary>
        private static void EnsureResponseWithinLimit(MemoryStream ms)
        {
            if (ms.Length > MaxCommunicationResponseBytes)
            {
                throw new InvalidOperationException(Tr.T("AutoText_Error_ResponseTooLarge"));
            }
        }

        /// <summary>
        /// Names are matched ignoring case; anything else, including null, means no parity.
        /// </summary>
        private static Parity ParseSerialParity(string? value)
        {
            return (value ?? "").Trim().ToUpperInvariant() switch
            {
                "ODD" => Parity.Odd,
                "EVEN" => Parity.Even,
                "MARK" => Parity.Mark,
                "SPACE" => Parity.Space,
                _ => Parity.None
            };
        }

        /// <summary>
        /// Stop bits are stored as integers, with 15 meaning one and a half; any other value,
        /// including 0, maps to one stop bit.
        /// </summary>
        private static StopBits ParseSerialStopBits(int value)
        {
            return value switch
            {
                2 => StopBits.Two,
                15 => StopBits.OnePointFive,
                _ => StopBits.One
            };
        }

        /// <summary>
        /// Decides whether a serial number restarts at StartValue by comparing the current local
        /// time with LastResetTime. A reset also clears CurrentRepeat and records the time.
        /// </summary>
        private static void CheckReset(AutoTextConfig config)
        {
            if (config.Kind != AutoTextKind.SerialNumber) return;
            if (config.SNResetMode == SerialNumberResetMode.None) return;

            var now = DateTime.Now;
            bool doReset = false;

            switch (config.SNResetMode)
            {
                case SerialNumberResetMode.Hourly:
                    // Hourly resets whenever the calendar hour differs, whether the clock moved
                    // forward or back.
                    if (config.LastResetTime.Year != now.Year ||
                        config.LastResetTime.Month != now.Month ||
                        config.LastResetTime.Day != now.Day ||
                        config.LastResetTime.Hour != now.Hour)
                        doReset = true;
                    break;
                case SerialNumberResetMode.SpecificHour:
                case SerialNumberResetMode.Daily:
                    // Daily and SpecificHour share this logic, using the listed reset times, or
                    // SNResetHour clamped to 0..23 when the list is empty. Each time is clamped
                    // into the day. A reset is due once now has passed today's point and the last
                    // reset came before it. Example: point 06:00, last reset yesterday at 07:00
                    // and now 06:30 give a reset; a second call at 06:40 does not.
                    var resetTimes = config.SNResetTimes is { Count: > 0 }
                        ? config.SNResetTimes
                        : new List<TimeSpan> { TimeSpan.FromHours(Math.Clamp(config.SNResetHour, 0, 23)) };
                    foreach (var configuredTime in resetTimes)
                    {
                        TimeSpan resetTime = configuredTime;
                        if (resetTime < TimeSpan.Zero) resetTime = TimeSpan.Zero;
                        if (resetTime >= TimeSpan.FromDays(1)) resetTime = new TimeSpan(23, 59, 59);
                        DateTime todayResetPoint = now.Date.Add(resetTime);
                        if (now >= todayResetPoint && config.LastResetTime < todayResetPoint)
                        {
                            doReset = true;
                            break;
                        }
                    }
                    break;
                case SerialNumberResetMode.Shift:
                    if (config.SNShiftEnabled && config.SNShifts != null && config.SNShifts.Count > 0)
                    {
                        // Shifts are sorted by start time. The current shift is the last one
                        // already started today, or else the latest shift of the day, whose start
                        // then lies on the previous day. Example: shifts at 06:00, 14:00 and
                        // 22:00, checked at 02:00, give yesterday 22:00 as the reset point.
                        var shifts = config.SNShifts.OrderBy(s => s.StartTime).ToList();
                        var nowTime = now.TimeOfDay;
                        var currentShift = shifts.LastOrDefault(s => s.StartTime <= nowTime) ?? shifts.Last();

                        DateTime resetPoint = now.Date.Add(currentShift.StartTime);
                        if (nowTime < currentShift.StartTime)
                            resetPoint = resetPoint.AddDays(-1);

                        // Resets once per shift: after a reset, LastResetTime lies past the shift
                        // start, so further calls in the same shift do nothing.
                        if (config.LastResetTime < resetPoint)
                            doReset = true;
                    }
                    break;
            }

            if (doReset)
            {
                config.CurrentValue = config.StartValue;
                config.CurrentRepeat = 0;
                config.LastResetTime = now;
            }
        }

        /// <summary>
        /// Matches the serial number as it would be shown, with radix and padding applied, against
        /// each filter as a whole-string pattern in which * stands for any run of characters and ?
        /// for one character. Example: filter '*4' excludes '0014' but not '0041'.
        /// </summary>
        private static bool IsFiltered(long value, AutoTextConfig config)
        {
            if (config.Kind != AutoTextKind.SerialNumber || config.SNFilters == null || config.SNFilters.Count == 0)
                return false;

            string valStr = FormatSerialValue(value, config);
            foreach (var filter in config.SNFilters)
            {
                if (string.IsNullOrWhiteSpace(filter)) continue;
                // Convert simple wildcards (* and ?) to Regex
                string pattern = Regex.Escape(filter).Replace("\\*", ".*").Replace("\\?", ".");
                // Regex.Escape turns * and ? into \* and \?, which the replacements turn back into
                // wildcards; the anchors require the whole value to match.
                pattern = "^" + pattern + "$";
                try
                {
                    if (Regex.IsMatch(valStr, pattern)) return true;
                }
                catch { /* Ignore invalid patterns */ }
            }
            return false;
        }

        /// <summary>
        /// Applies DateOffset in the chosen unit, with days as the default. Month and year steps
        /// land on the last valid day when the target month is shorter; for example, day 31 plus
        /// one month into a 30-day month gives day 30.
        /// </summary>
        private static DateTime ApplyDateOffset(DateTime value, AutoTextConfig config)
        {
            int offset = config.DateOffset;
            return config.DateOffsetUnit switch
            {
                DateOffsetUnit.Month => value.AddMonths(offset),
                DateOffsetUnit.Year => value.AddYears(offset),
                DateOffsetUnit.Week => value.AddDays(7d * offset),
                _ => value.AddDays(offset)
            };
        }

        /// <summary>
        /// When custom date characters are on and the whole format is exactly 'yyyy' or 'MM', the
        /// year or month is mapped through the custom lists. Otherwise three placeholders are
        /// replaced before normal formatting with the current culture: {DDD} is the day of the year
        /// in three digits, {DOW2} the weekday from 01 Monday to 07 Sunday, and {WW} the week from
        /// GetWeekOfYear.
        /// </summary>
        private static string FormatDateTime(DateTime value, string format, AutoTextConfig config)
        {
            if (string.IsNullOrWhiteSpace(format)) format = "yyyy-MM-dd";
            if (config.DateUseCustomChars)
            {
                if (string.Equals(format, "yyyy", StringComparison.Ordinal))
                    return MapYear(value.Year, config.DateCustomYearChars);
                if (string.Equals(format, "MM", StringComparison.Ordinal))
                    return MapMonth(value.Month, config.DateCustomMonthChars);
            }
            string normalized = format
                .Replace("{DDD}", value.DayOfYear.ToString("000"), StringComparison.Ordinal)
                .Replace("{DOW2}", (((int)value.DayOfWeek == 0 ? 7 : (int)value.DayOfWeek)).ToString("00"), StringComparison.Ordinal)
                .Replace("{WW}", GetWeekOfYear(value).ToString("00"), StringComparison.Ordinal);
            // DateTime custom formatting copies the substituted digits as literal characters, so
            // '{DDD}-yyyy' on day 45 becomes '045-' followed by the year.
            return value.ToString(normalized);
        }

        /// <summary>
        /// The special format {TP} picks one of 24 '|'-separated period texts by hour, and missing
        /// or blank entries fall back to the two-digit hour. Example: 'Night|Night' shows 'Night'
        /// at hours 0 and 1 and '02' at hour 2. Any other format goes straight to
        /// DateTime.ToString.
        /// </summary>
        private static string FormatTime(DateTime value, string format, AutoTextConfig config)
        {
            if (string.Equals(format, "{TP}", StringComparison.Ordinal))
            {
                var parts = SplitCustomChars(config.TimePeriodTexts, 24, i =>
                    i.ToString("00", CultureInfo.InvariantCulture));
                int hour = Math.Clamp(value.Hour, 0, 23);
                return parts[hour];
            }
            return value.ToString(format);
        }

        /// <summary>
        /// Week 1 runs from the first day of the year through the first Saturday, and later weeks
        /// run Sunday to Saturday. Example: if the year starts on a Wednesday, daysToSaturday is (6
        /// - 3 + 7) % 7 = 3, so days 1 to 4 are week 1, and day 5, a Sunday, gives (1 + 6) / 7 + 1
        /// = 2.
        /// </summary>
        private static int GetWeekOfYear(DateTime value)
        {
            var startOfYear = new DateTime(value.Year, 1, 1);
            int startDayOfWeek = (int)startOfYear.DayOfWeek;
            int daysToSaturday = (6 - startDayOfWeek + 7) % 7;
            var firstSaturday = startOfYear.AddDays(daysToSaturday);
            if (value.Date <= firstSaturday) return 1;
            return ((value.Date - firstSaturday.Date).Days + 6) / 7 + 1;
        }

        /// <summary>
        /// Replaces each digit of the four-digit year with the entry at that digit's position in a
        /// 10-entry list. Example: list 'A|B|C|D|E|F|G|H|I|J' turns the year digits 2, 0, 3, 1 into
        /// 'CADB'.
        /// </summary>
        private static string MapYear(int year, string customChars)
        {
            var digits = SplitCustomChars(customChars, 10, i => i.ToString(CultureInfo.InvariantCulture));
            string source = year.ToString("0000", CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            foreach (char ch in source)
            {
                int value = ch - '0';
                sb.Append(value >= 0 && value < digits.Count ? digits[value] : ch.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Month m takes the m-th of 12 entries and falls back to its two-digit number.
        /// </summary>
        private static string MapMonth(int month, string customChars)
        {
            var parts = SplitCustomChars(customChars, 12, i => (i + 1).ToString("00", CultureInfo.InvariantCulture));
            int index = Math.Clamp(month, 1, 12) - 1;
            return parts[index];
        }

        /// <summary>
        /// Splits on '|', trims each entry, fills blank and missing positions from fallback by
        /// index and cuts off extra entries, so the result always has exactly count items. Example:
        /// 'X||Z' with count 4 gives X, fallback(1), Z, fallback(3).
        /// </summary>
        private static List<string> SplitCustomChars(string? chars, int count, Func<int, string> fallback)
        {
            var parts = (chars ?? "")
                .Split('|')
                .Select(s => s.Trim())
                .ToList();
            while (parts.Count < count)
            {
                parts.Add(fallback(parts.Count));
            }
            for (int i = 0; i < parts.Count; i++)
            {
                if (string.IsNullOrEmpty(parts[i])) parts[i] = fallback(i);
            }
            if (parts.Count > count)
            {
                parts.RemoveRange(count, parts.Count - count);
            }
            return parts;
        }

        /// <summary>
        /// Moves CurrentValue forward past filtered numbers, for at most 10000 steps, and stops
        /// early when the next value no longer changes because the end was reached without looping.
        /// Throws if the value reached is still filtered; otherwise stores it and restarts the
        /// repeat count.
        /// </summary>
        private static void EnsureCurrentSerialIsNotFiltered(AutoTextConfig config)
        {
            if (!IsFiltered(config.CurrentValue, config))
            {
                return;
            }

            long startValue = config.CurrentValue;
            int attempts = 10000;
            long previous;
            do
            {
                previous = startValue;
                startValue = GetNextSerialValue(config, startValue);
                attempts--;
            } while (startValue != previous && IsFiltered(startValue, config) && attempts > 0);

            if (IsFiltered(startValue, config))
            {
                throw new InvalidOperationException(Tr.T("AutoText_Error_FilterExhausted"));
            }

            config.CurrentValue = startValue;
            config.CurrentRepeat = 0;
        }

        /// <summary>
        /// Adds Step with overflow checking. Going past EndValue in the step's direction, or a long
        /// overflow, wraps to StartValue with AutoLoop and otherwise keeps the current value.
        /// Example: start 1, end 3, step 1 and value 3 give 1 with AutoLoop and 3 without. A Step
        /// of 0 returns the same value.
        /// </summary>
        private static long GetNextSerialValue(AutoTextConfig config, long value)
        {
            bool overflow = false;
            long nextValue;
            try
            {
                nextValue = checked(value + config.Step);
            }
            catch (OverflowException)
            {
                nextValue = value;
                overflow = true;
            }

            if (!overflow && config.Step > 0 && nextValue > config.EndValue)
            {
                overflow = true;
            }
            else if (!overflow && config.Step < 0 && nextValue < config.EndValue)
            {
                overflow = true;
            }

            if (overflow)
            {
                nextValue = config.AutoLoop ? config.StartValue : value;
            }

            return nextValue;
        }

        /// <summary>
        /// Advances a field after one use. A value is kept for RepeatCount uses before it moves on,
        /// and a RepeatCount of 0 or 1 moves on with every call. Kinds not handled here stay
        /// unchanged.
        /// </summary>
        public static void Increment(AutoTextConfig config)
        {
            if (config == null) return;
            if (config.Kind == AutoTextKind.SerialNumber)
            {
                // Respect RepeatCount for each value
                config.CurrentRepeat++;
                // Example: with RepeatCount 2 the first call only counts, and the second call
                // resets CurrentRepeat to 0 and advances the value.
                if (config.CurrentRepeat >= config.RepeatCount)
                {
                    config.CurrentRepeat = 0;

                    // Steps past filtered values up to 10000 times; without AutoLoop it stops at
                    // the end, keeping the last value even if that value is filtered.
                    long temp = config.CurrentValue;
                    int attempts = 10000;

                    do
                    {
                        long prevTemp = temp;
                        temp = GetNextSerialValue(config, temp);
                        if (temp == prevTemp && !config.AutoLoop) break;
                        attempts--;
                    } while (IsFiltered(temp, config) && attempts > 0);

                    config.CurrentValue = temp;
                }
            }
            else if (config.Kind == AutoTextKind.File)
            {
                // Clearing the prepared flag makes Evaluate preview the new index from the file
                // until the next PrepareForMarking. In whole-file mode the index never moves.
                config.HasPreparedFileInput = false;
                if (config.FileReadWholeFile)
                {
                    return;
                }

                config.CurrentRepeat++;
                if (config.CurrentRepeat >= config.RepeatCount)
                {
                    config.CurrentRepeat = 0;
                    int inc = config.FileIncrement == 0 ? 1 : config.FileIncrement;
                    config.CurrentValue += inc;

                    // Wrapping uses the record count from the last prepared read. With a count of
                    // 0 the index is left as it is, and ReadFileValue corrects it on the next
                    // read. Example: 4 records, index 3 and increment 1 give 4, which becomes
                    // FileStartLine - 1 with looping and stays at 3 without.
                    int count = config.LastFileRecordCount;
                    if (count > 0)
                    {
                        if (config.CurrentValue >= count)
                        {
                            config.CurrentValue = config.FileAutoLoop
                                ? Math.Clamp(config.FileStartLine - 1, 0, count - 1)
                                : count - 1;
                        }
                        else if (config.CurrentValue < 0)
                        {
                            config.CurrentValue = config.FileAutoLoop ? count - 1 : 0;
                        }
                    }
                }
            }
            else if (config.Kind == AutoTextKind.Keyboard)
            {
                config.CurrentRepeat++;
                if (config.CurrentRepeat >= config.RepeatCount)
                {
                    config.CurrentRepeat = 0;
                    // Clearing the input at the end of a cycle, together with CurrentRepeat 0,
                    // makes the next PrepareForMarking prompt again.
                    config.LastKeyboardInput = "";
                }
            }
            else if (config.Kind == AutoTextKind.SQLDatabase)
            {
                // Same scheme as File, using the SQL increment, start line and cached row count;
                // while no rows have been counted, the index is not wrapped.
                config.HasPreparedSqlInput = false;
                if (config.SqlReadWholeFile)
                {
                    return;
                }

                config.CurrentRepeat++;
                if (config.CurrentRepeat >= config.RepeatCount)
                {
                    config.CurrentRepeat = 0;
                    int inc = config.SqlIncrement == 0 ? 1 : config.SqlIncrement;
                    config.CurrentValue += inc;

                    int count = config.LastSqlRecordCount;
                    if (count <= 0)
                    {
                        return;
                    }

                    if (config.CurrentValue >= count)
                    {
                        config.CurrentValue = config.SqlAutoLoop
                            ? Math.Clamp(config.SqlStartLine - 1, 0, count - 1)
                            : count - 1;
                    }
                    else if (config.CurrentValue < 0)
                    {
                        config.CurrentValue = config.SqlAutoLoop ? count - 1 : 0;
                    }
                }
            }
        }

        /// <summary>
        /// Date, time and the current user name change while the program runs and are refreshed
        /// every 500 ms; null means the text changes only through preparation or Increment.
        /// </summary>
        public static TimeSpan? GetUpdateInterval(AutoTextConfig config)
        {
            if (config == null) return null;
            return config.Kind switch
            {
                AutoTextKind.FixedText when config.UseCurrentUserName => TimeSpan.FromMilliseconds(500),
                AutoTextKind.Date or AutoTextKind.Time => TimeSpan.FromMilliseconds(500),
                _ => null
            };
        }

        /// <summary>
        /// Joins the evaluated text of every field in order, with no separator.
        /// </summary>
        public static string EvaluateMany(IReadOnlyList<AutoTextConfig> configs)
        {
            if (configs == null || configs.Count == 0) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < configs.Count; i++)
                sb.Append(Evaluate(configs[i]));
            return sb.ToString();
        }

        /// <summary>
        /// Returns the shortest refresh interval among the fields, or null when none of them needs
        /// refreshing.
        /// </summary>
        public static TimeSpan? GetUpdateIntervalMany(IReadOnlyList<AutoTextConfig> configs)
        {
            if (configs == null || configs.Count == 0) return null;
            TimeSpan? min = null;
            for (int i = 0; i < configs.Count; i++)
            {
                var interval = GetUpdateInterval(configs[i]);
                if (!interval.HasValue) continue;
                if (min == null || interval.Value < min.Value)
                    min = interval;
            }
            return min;
        }

        /// <summary>
        /// Prepares the fields in order. The first exception stops the loop, leaving earlier fields
        /// already prepared and later ones untouched.
        /// </summary>
        public static void PrepareManyForMarking(IReadOnlyList<AutoTextConfig> configs)
        {
            if (configs == null) return;
            for (int i = 0; i < configs.Count; i++)
                PrepareForMarking(configs[i]);
        }

        /// <summary>
        /// Advances each field in list order.
        /// </summary>
        public static void IncrementMany(IReadOnlyList<AutoTextConfig> configs)
        {
            if (configs == null) return;
            for (int i = 0; i < configs.Count; i++)
                Increment(configs[i]);
        }
    }
}
