/*
 * Defines the settings, progress, result and failure types of a CC3D list session, and a helper
 * that tags cancellation seen before a USB request goes out. Almost all options are init-only, and
 * the two pre-start callbacks can also be set later. CC3DListResponseFailure copies its response
 * bytes when it is built and again on each read. CC3DListSessionException builds its message from
 * recent diagnostics, response failures and opcodes. When it has neither an inner exception nor
 * any response failure, it also stores controller evidence in Data under string keys.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed class CC3DListSessionOptions
{
    public CC3DListMode Mode { get; init; }
    public int? RepeatCopies { get; init; }
    internal bool BufferCompleteCopies { get; init; }
    internal Action<int, int>? CopyRefillPlan { get; init; }
    public Action<long>? CopyCompleted { get; init; }
    public int StartSegment { get; init; }
    public bool OwnsEmptyQueue { get; init; }
    public bool DiscardOwnedQueue { get; init; }
    internal Func<int>? StreamingCompletionTimeoutMilliseconds { get; init; }
    public bool WaitForTrigger { get; init; }
    public bool RequireValidCorrection { get; init; }
    public bool StreamFiniteJob { get; init; }
    internal bool UseFiniteStartCoverage { get; init; }
    public bool RequireUninterruptedExecution { get; init; }
    public bool StartDuringCompilation { get; init; }
    internal Action<long, double, double, bool, double>? BinaryStartCoverage { get; init; }
    /// <summary>
    /// Unlike the init-only members, these two pre-start callbacks have set accessors, so they can
    /// be assigned after the options object is built.
    /// </summary>
    public Func<CancellationToken, Task>? BeforeFirstStart { get; set; }
    public Func<CancellationToken, Task>? BeforeFirstRecord { get; set; }
    public Func<Func<byte[], CancellationToken, Task<byte[]>>, CancellationToken, Task>? ReadOnlyObserverAsync { get; init; }
    public Func<ushort, bool>? InputSafetyCheck { get; init; }
    public int CopiesPerCommit { get; init; } = 1;
    public int PollIntervalMilliseconds { get; init; } = 20;
    public int CompletionTimeoutMilliseconds { get; init; } = 120_000;
    public int TriggerTimeoutMilliseconds { get; init; } = 30_000;
    public bool RequireValidClock { get; init; } = true;
    public int MaximumBatchBytes { get; init; } = 65_536;
    public int PreloadRecords { get; init; } = 20_000;
    public Action<CC3DListProgress>? Progress { get; init; }
}

internal sealed record CC3DListProgress(
    long FramesWritten,
    long RecordsWritten,
    long RecordsSubmitted,
    int StartRequests,
    uint FreeRecords,
    CC3DSummaryStatus Status,
    bool WaitingForTrigger,
    long CompletedCopies = 0)
{
    /// <summary>The summary status word as the progress observers read it.</summary>
    public CC3DListSummaryWord SummaryStatus => new(Status);
}

/// <summary>
/// One summary status word: its low byte is the raw state byte. No file shows which bit of the
/// word flags an input signal error, so no bit is read as one.
/// </summary>
internal readonly record struct CC3DListSummaryWord(CC3DSummaryStatus Status)
{
    /// <summary>
    /// The cast keeps only the low 8 bits, so a status of 0x0134 gives 0x34.
    /// </summary>
    public byte RawStateByte => (byte)Status;

    public bool InputSignalError => false;
}

internal sealed record CC3DListRunResult(
    long FramesWritten,
    long RecordsWritten,
    long RecordsSubmitted,
    int StartRequests,
    bool Completed)
{
    /// <summary>
    /// These are init-only and stay 0 unless the creator sets them.
    /// </summary>
    public long UsbFramesWritten { get; init; }
    public long CompletedCopies { get; init; }
}

internal sealed record CC3DListFailureEvidence(
    bool? WireUncertain,
    string? CleanupFailure);

internal sealed class CC3DListResponseFailure
{
    private readonly byte[] _rawResponse;

    internal CC3DListResponseFailure(byte requestOpcode, int receivedLength, byte[] rawResponse)
    {
        RequestOpcode = requestOpcode;
        ReceivedLength = receivedLength;
        // The array is cloned, so later changes to the caller's array do not reach the stored
        // response.
        _rawResponse = (byte[])rawResponse.Clone();
    }

    public byte RequestOpcode { get; }
    public int ReceivedLength { get; }
    /// <summary>
    /// Each read returns a fresh clone, so changing the returned array never alters the stored
    /// bytes.
    /// </summary>
    public byte[] RawResponse => (byte[])_rawResponse.Clone();
}

internal sealed class CC3DHostPreStartRejectedException(string message) : InvalidOperationException(message);

/// <summary>
/// Carries a fixed message and the cancelling token.
/// </summary>
internal sealed class CC3DHostPreStartCanceledException(CancellationToken token)
    : OperationCanceledException(
        "The operator cancelled before LIST start, outside a USB transfer.",
        token);

internal static class CC3DUsbRequestBoundary
{
    /// <summary>
    /// The key is a private object compared by reference, so only exceptions built by Canceled can
    /// carry this Data entry.
    /// </summary>
    private static readonly object NotSubmitted = new();

    internal static OperationCanceledException Canceled(CancellationToken token) =>
        new(token)
        {
            Data = { [NotSubmitted] = true }
        };

    /// <summary>
    /// An OperationCanceledException raised anywhere else lacks the marker, so this returns false
    /// for it.
    /// </summary>
    internal static bool WasNotSubmitted(Exception error) =>
        error is OperationCanceledException && error.Data.Contains(NotSubmitted);

    /// <summary>
    /// Returns normally when no cancellation is pending, and otherwise throws the marked exception
    /// that WasNotSubmitted recognises.
    /// </summary>
    internal static void Check(CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            throw Canceled(token);
        }
    }
}

internal sealed class CC3DListSessionException : IOException
{
    /// <summary>
    /// Any status that has a bit of this mask set counts as unhealthy in the axis check below.
    /// </summary>
    private const CC3DSummaryStatus UnhealthyAxisBits = (CC3DSummaryStatus)0xFFC8;

    public IReadOnlyList<CC3DListDetailedStatus> Diagnostics { get; }
    public IReadOnlyList<byte> RecentSentOpcodes { get; }
    public IReadOnlyList<CC3DListResponseFailure> ResponseFailures { get; }

    internal CC3DListSessionException(
        string message,
        IReadOnlyList<CC3DListDetailedStatus> diagnostics,
        IReadOnlyList<byte> sentOpcodes,
        Exception? inner = null,
        IReadOnlyList<CC3DListResponseFailure>? responseFailures = null,
        string? failureStage = null,
        ushort? failureStatus = null) : base(FormatMessage(message, diagnostics, sentOpcodes, responseFailures), inner)
    {
        Diagnostics = diagnostics;
        RecentSentOpcodes = sentOpcodes;
        // A null list becomes empty, so the Count checks below can run without a null test.
        ResponseFailures = responseFailures ?? [];
        // Only these three stage names are recorded, and any other value, null included, is
        // dropped.
        if (failureStage is "Preparation" or "Execution" or "Stop")
        {
            Data["SOLROVIA.ControllerFailure.Stage"] = failureStage;
        }
        // The plain summary is kept only when no inner exception or response failure explains the
        // error.
        if (inner is null && ResponseFailures.Count == 0 && failureStatus is { } summary)
        {
            Data["SOLROVIA.ControllerFailure.Summary"] = summary;
        }
        if (inner is null && ResponseFailures.Count == 0 && diagnostics is { Count: > 0 })
        {
            // The last diagnostic is the default evidence. If it carries a list error tag and the
            // one before asks for a list error follow-up, the earlier entry supplies the command.
            // For example, with [A (needs follow-up), B (tag set)], A gives Command and Reason,
            // while B gives ListRecord.
            var evidence = diagnostics[^1];
            if (evidence.ListErrorTag is not null
                && diagnostics.Count >= 2
                && diagnostics[^2].RequiresListErrorFollowup)
            {
                evidence = diagnostics[^2];
            }
            // Both the opcode and the reason must be present. Otherwise neither is stored.
            if (evidence.FailingOpcode is { } command && evidence.Reason is { } reason)
            {
                Data["SOLROVIA.ControllerFailure.Command"] = command;
                Data["SOLROVIA.ControllerFailure.Reason"] = (byte)reason;
            }
            // The list record and its summary always come from the last diagnostic, whichever
            // entry supplied the command.
            if (diagnostics[^1].ListErrorTag is { } listRecord)
            {
                Data["SOLROVIA.ControllerFailure.ListRecord"] = listRecord;
                Data["SOLROVIA.ControllerFailure.ListSummary"] = (ushort)diagnostics[^1].Status;
            }

            var healthyAxes = true;
            // A single diagnostic that lacks ProgramReady or has any mask bit set clears the flag
            // for the whole list.
            foreach (var status in diagnostics)
            {
                if ((status.Status & CC3DSummaryStatus.ProgramReady) == 0
                    || (status.Status & UnhealthyAxisBits) != 0)
                {
                    healthyAxes = false;
                }
            }
            // The axis fault flag is set only when every diagnostic passed the check and the last
            // tag is 47 or 72.
            if (healthyAxes && diagnostics[^1].ListErrorTag is 47 or 72)
            {
                Data["SOLROVIA.AxisExecutionFault"] = true;
            }
        }
    }

    private static string FormatMessage(
        string message,
        IReadOnlyList<CC3DListDetailedStatus>? diagnostics,
        IReadOnlyList<byte>? sentOpcodes,
        IReadOnlyList<CC3DListResponseFailure>? failures)
    {
        var builder = new StringBuilder(message);
        if (diagnostics is not null)
        {
            // Only the last four entries are shown, each under its original index. With six
            // diagnostics, entries 2 to 5 appear.
            for (var index = Math.Max(0, diagnostics.Count - 4); index < diagnostics.Count; index++)
            {
                builder.Append(" 9F[").Append(index).Append("]=").Append(Hex(diagnostics[index].RawResponse));
            }
        }
        if (failures is not null)
        {
            // Response failures follow the same last-four rule, and each shows its request opcode
            // as two hex digits plus the received length.
            for (var index = Math.Max(0, failures.Count - 4); index < failures.Count; index++)
            {
                builder.Append(" response[")
                    .Append(failures[index].RequestOpcode.ToString("X2"))
                    .Append(", received=")
                    .Append(failures[index].ReceivedLength)
                    .Append("]=")
                    .Append(Hex(failures[index].RawResponse));
            }
        }
        if (sentOpcodes is { Count: > 0 })
        {
            builder.Append(" recent opcodes=");
            // Only the last 32 opcodes are listed, each followed by a space.
            for (var index = Math.Max(0, sentOpcodes.Count - 32); index < sentOpcodes.Count; index++)
            {
                builder.Append(sentOpcodes[index].ToString("X2")).Append(' ');
            }
        }
        // TrimEnd drops the space left after the final opcode.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Shows at most the first 32 bytes as uppercase hex and adds "..." when more exist. A 40-byte
    /// response gives 64 hex characters and "...".
    /// </summary>
    private static string Hex(byte[] bytes) =>
        Convert.ToHexString(bytes.AsSpan(0, Math.Min(bytes.Length, 32))) + (bytes.Length > 32 ? "..." : "");
}
