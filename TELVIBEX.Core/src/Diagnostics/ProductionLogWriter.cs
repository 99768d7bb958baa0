using System.Globalization;
using System.Text;

namespace TELVIBEX.Core.Diagnostics;

/// <summary>
/// Turns a record into one log line through the event's format. Time fields are written
/// <c>%nX</c>, zero-padded to n digits: Y year, M month, D day, H hour, N minute, S second, Z
/// millisecond. Record fields are written <c>$x</c>: $t mark time (seconds), $T mark count,
/// $O object name, $o object alias, $n content, $M message, $L layer number, $l layer name,
/// $J0 input mask, $J1 input states, $K output states, $X output trigger. <c>%%</c> and
/// <c>$$</c> write the character itself; unknown fields stay as written.
/// </summary>
public static class ProductionLogFormatter
{
    public static string Format(string format, ProductionLogRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (string.IsNullOrEmpty(format)) return string.Empty;
        var time = record.Timestamp;
        var text = new StringBuilder(format.Length + 32);
        for (int i = 0; i < format.Length; i++)
        {
            char c = format[i];
            if (c == '%' && i + 1 < format.Length)
            {
                if (format[i + 1] == '%') { text.Append('%'); i++; continue; }
                int j = i + 1, width = 0;
                while (j < format.Length && char.IsAsciiDigit(format[j]) && width < 10) width = width * 10 + (format[j++] - '0');
                if (j < format.Length && TimeField(format[j], time) is int value)
                {
                    text.Append(value.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0'));
                    i = j;
                    continue;
                }
            }
            else if (c == '$' && i + 1 < format.Length)
            {
                char key = format[i + 1];
                if (key == '$') { text.Append('$'); i++; continue; }
                if (key == 'J' && i + 2 < format.Length && format[i + 2] is '0' or '1')
                {
                    ushort? bits = format[i + 2] == '0' ? record.InputMask : record.InputStates;
                    text.Append(Bits(bits));
                    i += 2;
                    continue;
                }
                string field = RecordField(key, record);
                if (field != null)
                {
                    text.Append(field);
                    i++;
                    continue;
                }
            }
            text.Append(c);
        }
        return text.ToString();
    }

    private static int? TimeField(char key, DateTimeOffset time) => key switch
    {
        'Y' => time.Year,
        'M' => time.Month,
        'D' => time.Day,
        'H' => time.Hour,
        'N' => time.Minute,
        'S' => time.Second,
        'Z' => time.Millisecond,
        _ => null
    };

    private static string RecordField(char key, ProductionLogRecord record) => key switch
    {
        't' => record.MarkTime is { } span ? span.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture) : string.Empty,
        'T' => record.MarkCount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        'O' => record.ObjectName ?? string.Empty,
        'o' => record.ObjectAlias ?? string.Empty,
        'n' => record.Content ?? string.Empty,
        'M' => record.Message ?? string.Empty,
        'L' => record.LayerNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        'l' => record.LayerName ?? string.Empty,
        'K' => Bits(record.OutputStates),
        'X' => record.OutputTrigger ?? string.Empty,
        _ => null
    };

    private static string Bits(ushort? value) =>
        value is { } bits ? "0x" + bits.ToString("X4", CultureInfo.InvariantCulture) : string.Empty;
}

/// <summary>
/// Appends formatted records to the settings' file and keeps it within the configured limit:
/// at most MaximumLines lines (the full file moved to a dated archive when ArchiveOnLineLimit,
/// otherwise the oldest lines dropped), at most MaximumKilobytes (oldest lines dropped), or
/// lines no older than MaximumDays (a file started before that is archived).
/// </summary>
internal sealed class ProductionLogWriter
{
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly ProductionLogSettings _settings;

    internal ProductionLogWriter(ProductionLogSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    internal bool TryAppend(ProductionLogRecord record, out string failure)
    {
        failure = null;
        try
        {
            if (!_settings.Includes(record.Kind)) return true;
            string line = ProductionLogFormatter.Format(_settings.FormatFor(record.Kind), record)
                .Replace("\r", " ").Replace("\n", " ");
            string path = Path.GetFullPath(_settings.FilePath);
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            switch (_settings.Limit)
            {
                case ProductionLogLimit.Lines:
                    AppendWithLineLimit(path, line);
                    break;
                case ProductionLogLimit.Kilobytes:
                    AppendWithSizeLimit(path, line, checked(_settings.MaximumKilobytes * 1024L));
                    break;
                case ProductionLogLimit.Days:
                    if (File.Exists(path) &&
                        DateTime.UtcNow - File.GetCreationTimeUtc(path) > TimeSpan.FromDays(_settings.MaximumDays))
                        Archive(path);
                    File.AppendAllText(path, line + Environment.NewLine, Utf8);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(_settings.Limit));
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or ArgumentException or NotSupportedException or OverflowException)
        {
            failure = exception.Message;
            return false;
        }
    }

    private void AppendWithLineLimit(string path, string line)
    {
        int maximum = Math.Max(1, _settings.MaximumLines);
        var lines = File.Exists(path) ? File.ReadAllLines(path, Utf8).ToList() : new List<string>();
        if (lines.Count >= maximum && _settings.ArchiveOnLineLimit)
        {
            Archive(path);
            lines.Clear();
        }
        lines.Add(line);
        if (lines.Count > maximum) lines.RemoveRange(0, lines.Count - maximum);
        File.WriteAllLines(path, lines, Utf8);
    }

    private static void AppendWithSizeLimit(string path, string line, long maximumBytes)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path, Utf8).ToList() : new List<string>();
        lines.Add(line);
        int newline = Utf8.GetByteCount(Environment.NewLine);
        long size = lines.Sum(l => (long)Utf8.GetByteCount(l) + newline);
        int drop = 0;
        // The newest line is always kept, even when it alone exceeds the limit.
        while (size > maximumBytes && drop < lines.Count - 1)
            size -= Utf8.GetByteCount(lines[drop++]) + newline;
        if (drop > 0) lines.RemoveRange(0, drop);
        File.WriteAllLines(path, lines, Utf8);
    }

    /// <summary>Moves the current file aside as name_yyyyMMdd_HHmmss[_n].ext.</summary>
    private static void Archive(string path)
    {
        string directory = Path.GetDirectoryName(path) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(path), extension = Path.GetExtension(path);
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        string target = Path.Combine(directory, $"{name}_{stamp}{extension}");
        for (int n = 1; File.Exists(target); n++)
            target = Path.Combine(directory, $"{name}_{stamp}_{n}{extension}");
        File.Move(path, target);
        // A new file created at the same path would otherwise inherit the old creation time on
        // some file systems (tunnelling), which would archive it again at once.
        File.WriteAllText(path, string.Empty, Utf8);
        File.SetCreationTimeUtc(path, DateTime.UtcNow);
    }
}
