/*
 * Holds the serializable production log options: whether logging is on, the target file, which
 * event kinds to log, a limit by lines, kilobytes or days, and one output format per event kind.
 * Record filtering goes through Includes and per-kind format lookup through FormatFor, while
 * Configure runs Validate before accepting a copy. Copy yields independent snapshots because every
 * member is a value type or an immutable string.
 */
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Diagnostics;

[SerializeType]
public sealed class ProductionLogSettings
{
    public const string SettingsKey = "ProductionLogSettings";

    /// <summary>
    /// Shared prefix of every default format below.
    /// </summary>
    public const string TimePrefix = "[%4Y/%2M/%2D(%2H:%2N:%2S)] ";

    [SerializeMember]
    public bool Enabled { get; set; }

    [SerializeMember]
    public string FilePath { get; set; } = "";

    [SerializeMember]
    public ProductionLogEvent Events { get; set; } =
        ProductionLogEvent.DialogOpened | ProductionLogEvent.DialogClosed |
        ProductionLogEvent.MarkCount | ProductionLogEvent.ObjectInfo |
        ProductionLogEvent.Interrupted | ProductionLogEvent.MachineError;

    [SerializeMember]
    public ProductionLogLimit Limit { get; set; }

    [SerializeMember]
    public int MaximumLines { get; set; } = 10;

    [SerializeMember]
    public long MaximumKilobytes { get; set; } = 1000;

    [SerializeMember]
    public int MaximumDays { get; set; } = 1;

    [SerializeMember]
    public bool ArchiveOnLineLimit { get; set; } = true;

    [SerializeMember]
    public string DialogOpenedFormat { get; set; } =
        TimePrefix + "Dialog Open !";

    [SerializeMember]
    public string DialogClosedFormat { get; set; } =
        TimePrefix + "Dialog Close !";

    [SerializeMember]
    public string MarkTimeFormat { get; set; } =
        TimePrefix + "Mark Time : $t";

    [SerializeMember]
    public string MarkCountFormat { get; set; } =
        TimePrefix + "Mark Count : $T";

    [SerializeMember]
    public string ObjectInfoFormat { get; set; } =
        TimePrefix + "[$O]-[$o] $n";

    [SerializeMember]
    public string InterruptedFormat { get; set; } =
        TimePrefix + "Mark Interrupt !";

    [SerializeMember]
    public string MachineErrorFormat { get; set; } =
        TimePrefix + "Alarm : $M";

    [SerializeMember]
    public string LayerInputFormat { get; set; } =
        TimePrefix + "[$L]-[$l] Input Status: [$J0, $J1]";

    [SerializeMember]
    public string LayerOutputFormat { get; set; } =
        TimePrefix + "[$L]-[$l] Output Trigger Time: $X.";

    /// <summary>
    /// A shallow clone is enough because every property is a bool, number, enum or string, so the
    /// copy shares nothing mutable with the original.
    /// </summary>
    public ProductionLogSettings Copy()
    {
        return (ProductionLogSettings)MemberwiseClone();
    }

    /// <summary>
    /// Accepts exactly one defined event flag: kind &amp; (kind - 1) is zero only when a single bit
    /// is set, so a combination of two or more flags is rejected even when all of them are enabled.
    /// </summary>
    public bool Includes(ProductionLogEvent kind)
    {
        return Enabled && kind != ProductionLogEvent.None &&
            (kind & (kind - 1)) == 0 && (kind & ProductionLogEvent.All) == kind &&
            (Events & kind) != 0;
    }

    /// <summary>
    /// Combined or unknown kinds throw; Record only calls this after Includes has accepted the
    /// kind.
    /// </summary>
    public string FormatFor(ProductionLogEvent kind)
    {
        return kind switch
        {
            ProductionLogEvent.DialogOpened => DialogOpenedFormat,
            ProductionLogEvent.DialogClosed => DialogClosedFormat,
            ProductionLogEvent.MarkTime => MarkTimeFormat,
            ProductionLogEvent.MarkCount => MarkCountFormat,
            ProductionLogEvent.ObjectInfo => ObjectInfoFormat,
            ProductionLogEvent.Interrupted => InterruptedFormat,
            ProductionLogEvent.MachineError => MachineErrorFormat,
            ProductionLogEvent.LayerInput => LayerInputFormat,
            ProductionLogEvent.LayerOutput => LayerOutputFormat,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
    }

    public void Validate()
    {
        // Disabled settings, or settings with no events, pass without any check of the path or
        // limit.
        if (!Enabled || Events == ProductionLogEvent.None)
        {
            return;
        }

        // Bits outside All are rejected.
        if ((Events & ~ProductionLogEvent.All) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Events));
        }

        if (string.IsNullOrWhiteSpace(FilePath) ||
            string.IsNullOrEmpty(Path.GetFileName(FilePath)))
        {
            throw new ArgumentException(
                "A production log file path is required.", nameof(FilePath));
        }

        // Called only for the exception it throws on a path that cannot be resolved; the result is
        // not used.
        Path.GetFullPath(FilePath);
        // The active limit must be positive; kilobytes are also capped at long.MaxValue / 1024 so
        // multiplying by 1024 stays within a long, and a Limit value other than the three listed
        // fails.
        if (Limit switch
        {
                ProductionLogLimit.Lines => MaximumLines <= 0,
                ProductionLogLimit.Kilobytes => MaximumKilobytes is <= 0 or >
                    long.MaxValue / 1024,
                ProductionLogLimit.Days => MaximumDays <= 0,
                _ => true
            })
        {
            throw new ArgumentOutOfRangeException(nameof(Limit));
        }
    }
}
