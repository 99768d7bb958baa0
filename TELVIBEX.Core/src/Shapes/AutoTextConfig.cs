/*
 * Holds the serializable settings for one source of automatically generated text, plus a shift
 * record, a substring-split entry and a cancellation exception. AutoTextConfig carries a parameter
 * group for every kind (fixed text, serial number, date and time, file, keyboard, network, serial
 * port, SQL and Excel), and Kind selects which group applies. Members marked SerializeMember are
 * persisted. Unmarked ones such as HasPreparedFileInput, LastFileRecordCount and LastSqlInput hold
 * runtime state that starts over at its initializer on every new instance. GlobalConfigs and
 * ConfigChanged are static, so every instance shares one list and one event.
 */
using ExcelDataReader;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using TELVIBEX.Core;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// A named shift that begins at StartTime and carries a Code; it is the element type of
/// AutoTextConfig.SNShifts.
/// </summary>
[SerializeType]
public class AutoTextShift
{
    [SerializeMember] public string Name { get; set; } = "";
    [SerializeMember] public TimeSpan StartTime { get; set; } = TimeSpan.Zero;
    [SerializeMember] public string Code { get; set; } = "";
}

/// <summary>
/// Describes one slice of a string by position and length, tagged with a target name.
/// </summary>
[SerializeType]
public class SplitStringEntry
{
    [SerializeMember] public int Position { get; set; } = 1;
    [SerializeMember] public int Length { get; set; } = 1;
    [SerializeMember] public string TargetName { get; set; } = "";
    [SerializeMember] public bool AddCharMode { get; set; } = false;
    
    /// <summary>
    /// With Position 3, Length 2 and TargetName "LOT", this gives "POS=3 LEN=2 NAME=LOT".
    /// </summary>
    public string DisplayText => $"POS={Position} LEN={Length} NAME={TargetName}";
}

[SerializeType]
public class AutoTextConfig
{
    /// <summary>
    /// A fresh Guid is drawn for every constructed instance; the flag marks it to be left out of
    /// copy-paste, unlike most members.
    /// </summary>
    [SerializeMember(ExcludeFromCopyPaste = true)]
    public Guid Id { get; set; } = Guid.NewGuid();
    
    /// <summary>
    /// The default name comes from the localized "AutoText_DefaultName" template, filled with the
    /// number 1.
    /// </summary>
    [SerializeMember]
    public string Name { get; set; } = TELVIBEX.Resources.Localization.Tr.F("AutoText_DefaultName", 1);
    [SerializeMember]
    public AutoTextKind Kind { get; set; }
    [SerializeMember]
    public string MarkingRecordFile { get; set; } = "";
    [SerializeMember]
    public int MarkingRecordDays { get; set; } = 30;
    [SerializeMember]
    public bool RecordMarkingText { get; set; } = false;
    [SerializeMember]
    public bool CheckDuplicateMarkingText { get; set; } = false;
    
    /// <summary>
    /// Builds a short tag from Kind and appends either a label or the evaluated output. Kinds not
    /// named in the chain fall back to "TEXT".
    /// </summary>
    public string DisplayName
    {
        get
        {
            // Fixed text shows a label rather than evaluated output. A Prefix of "\r\n" or "\n"
            // shows the localized new-line label; otherwise Name is used, or Prefix when Name is
            // null or empty. For example, Prefix "\n" gives "Text:" followed by the new-line
            // label.
            if (Kind == AutoTextKind.FixedText)
            {
                return $"{(Kind == AutoTextKind.FixedText ? "Text" : Kind == AutoTextKind.SerialNumber ? "SN" : Kind == AutoTextKind.Date ? "DATE" : Kind == AutoTextKind.Time ? "TIME" : Kind == AutoTextKind.NetworkCommunication ? "NET" : Kind == AutoTextKind.SerialCommunication ? "COM" : Kind == AutoTextKind.File ? "FILE" : Kind == AutoTextKind.Keyboard ? "KEY" : Kind == AutoTextKind.SQLDatabase ? "SQL" : "TEXT")}:{(Prefix == "\r\n" || Prefix == "\n" ? TELVIBEX.Resources.Localization.Tr.T("AutoText_NewLine") : string.IsNullOrEmpty(Name) ? Prefix : Name)}";
            }
            // Every other kind runs AutoTextEngine.Evaluate each time this property is read; a
            // SerialNumber config yields "SN:" followed by that result.
            return $"{(Kind == AutoTextKind.FixedText ? "Text" : Kind == AutoTextKind.SerialNumber ? "SN" : Kind == AutoTextKind.Date ? "DATE" : Kind == AutoTextKind.Time ? "TIME" : Kind == AutoTextKind.NetworkCommunication ? "NET" : Kind == AutoTextKind.SerialCommunication ? "COM" : Kind == AutoTextKind.File ? "FILE" : Kind == AutoTextKind.Keyboard ? "KEY" : Kind == AutoTextKind.SQLDatabase ? "SQL" : "TEXT")}:{AutoTextEngine.Evaluate(this)}";
        }
    }
    
    // Date parameters
    [SerializeMember]
    public bool UseCurrentUserName { get; set; } = false;

    /// <summary>
    /// The default is a time-of-day pattern even though it sits among the date parameters.
    /// </summary>
    [SerializeMember]
    public string Format { get; set; } = "HH:mm:ss";
    [SerializeMember]
    public string Prefix { get; set; } = "";
    [SerializeMember]
    public string Suffix { get; set; } = "";
    [SerializeMember]
    public int DateOffset { get; set; } = 0;
    [SerializeMember]
    public DateOffsetUnit DateOffsetUnit { get; set; }
    [SerializeMember]
    public bool DateUseCustomChars { get; set; } = false;
    /// <summary>
    /// Pipe-separated substitution lists. The year default has ten entries and the month default
    /// has twelve, one per month.
    /// </summary>
    [SerializeMember]
    public string DateCustomYearChars { get; set; } = "0|1|2|3|4|5|6|7|8|9";
    [SerializeMember]
    public string DateCustomMonthChars { get; set; } = "01|02|03|04|05|06|07|08|09|10|11|12";
    
    [SerializeMember]
    public bool NetworkUnicode { get; set; } = false;
    [SerializeMember]
    public bool NetworkAppendNewLine { get; set; } = false;
    
    // Serial number parameters
    [SerializeMember]
    public long StartValue { get; set; } = 0;
    [SerializeMember]
    public long EndValue { get; set; } = 100;
    [SerializeMember]
    public long Step { get; set; } = 1;
    [SerializeMember]
    public int Digits { get; set; } = 0;
    [SerializeMember]
    public bool SerialPaddingIsLiteral { get; set; } = false;
    [SerializeMember]
    public string PaddingChar { get; set; } = "0";
    [SerializeMember]
    public int RepeatCount { get; set; } = 1;
    /// <summary>
    /// The counter position and repeat count are serialized, so a reloaded config carries on from
    /// the saved values.
    /// </summary>
    [SerializeMember]
    public long CurrentValue { get; set; }
    [SerializeMember]
    public int CurrentRepeat { get; set; }
    [SerializeMember]
    public bool AutoLoop { get; set; } = true;
    /// <summary>
    /// The default custom digit set has 36 characters (0-9 then A-Z), enough for radixes up to 36.
    /// </summary>
    [SerializeMember]
    public int Radix { get; set; } = 10;
    [SerializeMember]
    public string CustomRadixChars { get; set; } = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    
    // Advanced SN parameters
    [SerializeMember]
    public bool UseAdvancedSN { get; set; } = false;
    [SerializeMember]
    public List<string> SNFilters { get; set; } = new();
    [SerializeMember]
    public SerialNumberResetMode SNResetMode { get; set; }
    [SerializeMember]
    public int SNResetHour { get; set; } = 0;
    [SerializeMember]
    public List<TimeSpan> SNResetTimes { get; set; } = new();
    [SerializeMember]
    public List<AutoTextShift> SNShifts { get; set; } = new();
    [SerializeMember]
    public bool SNShiftEnabled { get; set; } = true;
    [SerializeMember]
    public bool SNShiftHideNumber { get; set; } = false;
    /// <summary>
    /// Starts at DateTime.MinValue, which is earlier than any real timestamp.
    /// </summary>
    [SerializeMember]
    public DateTime LastResetTime { get; set; } = DateTime.MinValue;
    
    // File parameters
    [SerializeMember]
    public string FileName { get; set; } = "";
    [SerializeMember]
    public bool FileAutoLoop { get; set; } = true;
    
    [SerializeMember]
    public bool FileUseExcel { get; set; } = false;
    [SerializeMember]
    public bool FileSkipEmpty { get; set; } = false;
    
    [SerializeMember]
    public bool FileReadWholeFile { get; set; } = false;
    /// <summary>
    /// Not serialized, so a reloaded config always starts with this false.
    /// </summary>
    public bool HasPreparedFileInput { get; set; }
    [SerializeMember]
    public int FileStartLine { get; set; } = 1;

    [SerializeMember]
    public int FileIncrement { get; set; } = 1;
    /// <summary>
    /// These two hold runtime results of the last file read and are not persisted.
    /// </summary>
    public int LastFileRecordCount { get; set; } = 0;
    public string LastFileInput { get; set; } = "";

    /// <summary>
    /// Static event raised with a null sender and the changed config as its argument. Each
    /// subscriber hears about changes to any instance and stays referenced until it unsubscribes.
    /// </summary>
    public static event EventHandler<AutoTextConfig>? ConfigChanged;
    public static void RaiseConfigChanged(AutoTextConfig config) => ConfigChanged?.Invoke(null, config);

    // Keyboard parameters
    [SerializeMember]
    public string KeyboardPrompt { get; set; } = TELVIBEX.Resources.Localization.Tr.T("AutoText_KeyboardPrompt");
    [SerializeMember]
    public KeyboardInputMode KeyboardMode { get; set; }
    [SerializeMember]
    public int KeyboardFixedCount { get; set; } = 5;
    [SerializeMember]
    public int KeyboardStartIndex { get; set; } = 1;
    [SerializeMember]
    public int KeyboardLength { get; set; } = 1;
    [SerializeMember]
    public bool KeyboardCheckCount { get; set; } = false;
    [SerializeMember]
    public string LastKeyboardInput { get; set; } = "";

    // Excel Memory parameters
    [SerializeMember]
    public string ExcelFileName { get; set; } = "";
    [SerializeMember]
    public string ExcelSheetName { get; set; } = "";
    [SerializeMember]
    public string ExcelColumnName { get; set; } = "";
    [SerializeMember]
    public bool ExcelFirstRowAsHeader { get; set; } = true;
    [SerializeMember]
    public int ExcelStartRow { get; set; } = 2;
    [SerializeMember]
    public bool ExcelAutoLoop { get; set; } = true;
    [SerializeMember]
    public bool ExcelSkipEmpty { get; set; } = false;
    
    // Time parameters
    [SerializeMember]
    public string TimePeriodTexts { get; set; } = "00|01|02|03|04|05|06|07|08|09|10|11|12|13|14|15|16|17|18|19|20|21|22|23";
    
    // Network parameters
    [SerializeMember]
    public string NetworkAddress { get; set; } = "192.168.0.1";
    [SerializeMember]
    public int NetworkPort { get; set; } = 1000;
    [SerializeMember]
    public string NetworkCommand { get; set; } = "TCP:Give me string";
    [SerializeMember]
    public string NetworkEncodingName { get; set; } = "";
    [SerializeMember]
    public int NetworkTimeoutMs { get; set; } = 3000;
    [SerializeMember]
    public string LastNetworkInput { get; set; } = "";
    
    // Serial Port parameters
    [SerializeMember]
    public string SerialPortName { get; set; } = "COM1";
    [SerializeMember]
    public int SerialBaudRate { get; set; } = 115200;
    [SerializeMember]
    public int SerialDataBits { get; set; } = 8;
    [SerializeMember]
    public int SerialStopBits { get; set; } = 1;
    [SerializeMember]
    public string SerialParity { get; set; } = "NO";
    [SerializeMember]
    public string SerialCommand { get; set; } = "COM:Give me string";
    /// <summary>
    /// Still persisted, but flagged to be left out of copy-paste, as Id is.
    /// </summary>
    [SerializeMember(ExcludeFromCopyPaste = true)]
    public string SqlPassword { get; set; } = "";
    [SerializeMember]
    public bool SqlAutoLoop { get; set; } = false;
    [SerializeMember]
    public bool SqlReadWholeFile { get; set; } = false;
    /// <summary>
    /// Runtime SQL read state; it is not serialized and resets with each new instance.
    /// </summary>
    public int LastSqlRecordCount { get; set; } = 0;
    public bool HasPreparedSqlInput { get; set; } = false;
    [SerializeMember]
    public int SerialTimeoutMs { get; set; } = 3000;
    [SerializeMember]
    public bool SerialUnicode { get; set; } = false;
    [SerializeMember]
    public string LastSerialInput { get; set; } = "";
    
    // SQL parameters
    [SerializeMember]
    public string SqlDriver { get; set; } = "";
    [SerializeMember]
    public string SqlServer { get; set; } = "";
    [SerializeMember]
    public string SqlDatabaseFile { get; set; } = "";
    [SerializeMember]
    public string SqlUserId { get; set; } = "";
    [SerializeMember]
    public string SqlCommand { get; set; } = "";
    [SerializeMember]
    public int SqlStartLine { get; set; } = 1;
    [SerializeMember]
    public int SqlIncrement { get; set; } = 1;
    /// <summary>
    /// Measured in seconds, while the network and serial timeouts are in milliseconds.
    /// </summary>
    [SerializeMember]
    public int SqlCommandTimeoutSeconds { get; set; } = 30;
    public string LastSqlInput { get; set; } = "";

    /// <summary>
    /// One static list shared process-wide. The getter lets callers change its contents but not
    /// replace the list itself.
    /// </summary>
    public static List<AutoTextConfig> GlobalConfigs { get; } = new();
}

/// <summary>
/// Because it derives from OperationCanceledException, handlers for that type also catch it. Its
/// message is the localized "AutoText_Error_Cancelled" text.
/// </summary>
public sealed class AutoTextInputCanceledException : OperationCanceledException
{
    public AutoTextInputCanceledException() : base(TELVIBEX.Resources.Localization.Tr.T("AutoText_Error_Cancelled")) { }
}
