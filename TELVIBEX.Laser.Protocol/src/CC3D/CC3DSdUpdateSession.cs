/*
 * Mutable audit records describe one SD preparation attempt. A session object holds timing, the
 * outcome and the latest stage, attempt and detail values, and keeps a list of per-packet records
 * for the responses.
 */
namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>Per-attempt audit model of one SD preparation session.</summary>
internal sealed class CC3DSdPrepareAttemptAudit
{
    public DateTimeOffset StartedAtUtc { get; set; }
    public int TimeoutMilliseconds { get; set; }
    /// <summary>
    /// Defaults to RUNNING, so a new audit reads as in progress before any outcome is set.
    /// </summary>
    public string Result { get; set; } = "RUNNING";
    public string FailureMessage { get; set; } = string.Empty;
    public byte LastAttempt { get; set; }
    public uint LastDetail { get; set; }
    public string LastStage { get; set; } = string.Empty;
    public string LastSlot { get; set; } = string.Empty;
    public long ElapsedMilliseconds { get; set; }
    public int ProgressCount { get; set; }
    public string FinalResponseHex { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so packets can be appended without a null check.
    /// </summary>
    public List<CC3DSdPreparePacketAudit> Responses { get; set; } = [];
}

internal sealed class CC3DSdPreparePacketAudit
{
    public DateTimeOffset AtUtc { get; set; }
    public long ElapsedMilliseconds { get; set; }
    public byte Attempt { get; set; }
    public uint Detail { get; set; }
    /// <summary>
    /// Defaults to UNPARSED, so a record whose Kind is never set reads as unparsed rather than
    /// empty.
    /// </summary>
    public string Kind { get; set; } = "UNPARSED";
    public string RawResponseHex { get; set; } = string.Empty;
    public string Stage { get; set; } = string.Empty;
    public string Slot { get; set; } = string.Empty;
}
