/*
 * Turns exceptions and raw status messages from marking, rotary, I/O and document-save operations
 * into short localized texts for operators, and writes the full technical detail to a per-day
 * diagnostic log. Public entry points first unwrap wrapper exceptions, then try a fixed sequence
 * of recognizers, ordered from specific to general. These read structured context from
 * Exception.Data (under the keys declared below), exact message sentences, lowercase substrings,
 * or numeric status bits. The first recognizer that matches supplies a resource key, which T
 * resolves through the language manager, then embedded resources, then a hard-coded text. Every
 * path that hides detail calls Log first. Log shares a lock and a deduplication set across
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using Tr = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Resources.Localization;

public static class OperatorErrorText
{
    /// <summary>
    /// Keys into Exception.Data that callers set to carry structured failure context. The
    /// recognizers and DiagnosticContext read them back, so the strings must match what the
    /// throwing code stores.
    /// </summary>
    public const string FocusRangeContextKey = "SOLROVIA.FocusHeightOutOfRange";
    public const string RotaryStageContextKey = "SOLROVIA.RotaryFailure.Stage";
    public const string OutputRangeContextKey = "SOLROVIA.CalibratedOutputOutOfRange";
    public const string ControllerCommandContextKey = "SOLROVIA.ControllerFailure.Command";
    public const string ControllerReasonContextKey = "SOLROVIA.ControllerFailure.Reason";
    public const string ControllerCommandPurposeContextKey = "SOLROVIA.ControllerFailure.CommandPurpose";
    public const string ControllerStageContextKey = "SOLROVIA.ControllerFailure.Stage";
    public const string ControllerSummaryContextKey = "SOLROVIA.ControllerFailure.Summary";
    public const string ControllerListRecordContextKey = "SOLROVIA.ControllerFailure.ListRecord";
    public const string ControllerListSummaryContextKey = "SOLROVIA.ControllerFailure.ListSummary";
    public const string FiberSequenceInterruptedContextKey = "CC3D.List.FiberSequenceInterrupted";
    /// <summary>
    /// Environment variable that overrides the log folder. It is checked first in
    /// DiagnosticDirectory.
    /// </summary>
    public const string DiagnosticDirectoryEnvironmentVariable = "SOLROVIA_OPERATOR_ERROR_LOG_DIR";

    /// <summary>
    /// Embedded resource table for the operator texts, used by T only when the language manager has
    /// no translation.
    /// </summary>
    private static readonly ResourceManager Resources = new("TELVIBEX.Resources.Strings.OperatorErrors", typeof(OperatorErrorText).Assembly);
    private static readonly object LogLock = new();
    /// <summary>
    /// Log entries already written, keyed by directory plus text, so the same failure is written
    /// once per process. Log clears it once it grows past 512 entries, and all access happens under
    /// LogLock.
    /// </summary>
    private static readonly HashSet<string> Logged = new(StringComparer.Ordinal);
    /// <summary>
    /// Matches anything an operator should not see: internal wording, exception type names, hex
    /// values and byte dumps, Windows, UNC, Unix and relative paths, namespace-qualified names,
    /// source-file references and stack frames. The 100 ms timeout bounds the cost on long input,
    /// and HasTechnicalDetail treats a timeout as a match.
    /// </summary>
    private static readonly Regex TechnicalDetail = new(
        "quantizes\\s+to\\s+zero\\s+XYZ|stationary\\s+burn|CC3D|recent\\s+opcodes|\\bLIST\\s+(fault|execution|record)|input polarity|output counter|readback|raw frame|object reference|nullable object|index was outside|\\bParameter\\s*['\"(]|\\b\\w+Exception\\b|\\b(opcode|endpoint|stack\\s*trace|HRESULT)\\b|0x[0-9a-f]+|[A-Z]:[\\\\/]|\\\\\\\\[^\\s\\\\]+\\\\|(?:^|\\s)/(?:home|tmp|usr|var|src|source)/|(?:^|\\s)(?:\\.\\.?[\\\\/]|\\\\)[\\w.-]+[\\\\/]|file://|\\b(?:TELVIBEX|SOLROVIA|System|Microsoft)\\.[A-Za-z_][\\w.]*|\\.cs(?:proj)?(?::|\\s|$)|\\bat\\s+[\\w.]+\\([^\\r\\n]*\\)|\\b(?:[0-9a-f]{2}\\s+){4,}[0-9a-f]{2}\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Chooses the text shown when a document save fails. The outermost exception is always
    /// formatted first, so it gets logged even when a more specific text for the innermost cause is
    /// returned.
    /// </summary>
    public static string FormatDocumentSaveFailure(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        string transaction = Format(error);
        // GetBaseException follows InnerException to the end of the chain, so a wrapped memory or
        // data error is still recognized here.
        Exception cause = error.GetBaseException();
        if (cause is OutOfMemoryException)
            return T("SaveMemory");
        if (cause is InvalidDataException)
        {
            // These checks compare exact, case-sensitive message fragments. Any other invalid data
            // falls through to the generic SaveInvalidData text.
            if (cause.Message.Contains("cyclic Group2D", StringComparison.Ordinal))
                return T("SaveGroupCycle");
            if (cause.Message.Contains("Group nesting exceeds", StringComparison.Ordinal))
                return T("SaveGroupDepth");
            return T("SaveInvalidData");
        }
        // If the innermost cause is a different exception, it is formatted in its own right (and
        // logged again as a separate entry). Otherwise the text already formatted for the outer
        // exception is reused.
        return !ReferenceEquals(cause, error) ? Format(cause) : transaction;
    }

    /// <summary>
    /// Main entry for turning an exception into operator text. The fallback is shown only when
    /// nothing matches and it carries no technical detail itself.
    /// </summary>
    public static string Format(Exception? error, string? fallback = null)
    {
        string message = FormatCore(error, fallback);
        // A rotary stage stored on the unwrapped failure adds a stage prefix before the message.
        // For example, Data["…Stage"] = "SegmentMove" yields the RotarySegmentMovePrefix text
        // followed by the formatted message. Other values, or a null error, add nothing.
        return (CurrentFailure(error)?.Data[RotaryStageContextKey] as string) switch
        {
            "Prepare" => T("RotaryPreparePrefix"),
            "SegmentMark" => T("RotarySegmentMarkPrefix"),
            "SegmentMove" => T("RotarySegmentMovePrefix"),
            _ => "",
        } + message;
    }

    /// <summary>
    /// The recognizers run in priority order and the first match wins. Exact known messages and
    /// structured Data context come first, then short texts that are already localized, then
    /// keyword classification, then the exception type.
    /// </summary>
    private static string FormatCore(Exception? error, string? fallback)
    {
        if (error is null) return SafeFallback(fallback);
        Exception current = CurrentFailure(error)!;
        // The original error, not the unwrapped one, is logged, so the wrapper chain and stack
        // stay in the diagnostic file.
        Log(error + DiagnosticContext(current));
        // The timeout type is matched by full name, since that type is compared here only as text.
        if (current.GetType().FullName == "TELVIBEX.Laser.Protocol.CC3D.CC3DInputWaitTimeoutException")
            return T("InputWaitTimeout");
        if (current.Message == "The selected CC3D connection changed during input wait.")
            return T("InputWaitConnection");
        if (current.Message == "The selected CC3D connection changed during output write.")
            return T("OutputWriteConnection");
        if (current.Message == "CC3D masked output supports OUTPUT1 through OUTPUT8; use an explicit whole-port value for OUTPUT9 through OUTPUT16.")
            return T("OutputWritePortMapping");
        if (FormatExecutionContextFailure(current) is { } contextFailure) return contextFailure;
        // This delay-validation message is already a localized text from Tr, so it is shown
        // unchanged, but only when the type and the text both match exactly.
        if (current.GetType() == typeof(InvalidOperationException) &&
            string.Equals(current.Message, Tr.T("ObjDelay_Invalid"), StringComparison.Ordinal))
            return current.Message;
        if (FormatPreparationFailure(current.Message) is { } preparation) return preparation;
        if (FormatControllerTransportFailure(current) is { } transport) return transport;
        if (FormatFiberSequenceFailure(current.Message) is { } fiber) return fiber;
        // A single-line message of up to 240 characters that contains CJK, kana or Hangul
        // characters and no technical markers is taken as already written for operators.
        if (!HasTechnicalDetail(current.Message) && IsShortLocalizedMessage(current.Message))
            return current.Message.Trim();
        string? category = Classify(current.Message);
        // Sub-resolution motion is narrowed to a focus-height or calibrated-output category when
        // the thrower flagged that origin in Data.
        if (category == "SubResolutionMotion")
        {
            if (current.Data[FocusRangeContextKey] is true) category = "FocusHeightRange";
            else if (current.Data[OutputRangeContextKey] is true) category = "CalibratedOutputRange";
        }
        if (category is not null) return T(category);
        if (current is OperationCanceledException) return T("Cancelled");
        if (current is TimeoutException) return T("Timeout");
        if (current is UnauthorizedAccessException) return T("AccessDenied");
        // IOExceptions that mention the controller, USB or an endpoint such as EP2 are reported as
        // controller faults. All other IOExceptions are reported as file errors.
        if (current is IOException)
            return T(Regex.IsMatch(current.Message ?? "", "\\b(?:CC3D|USB|controller|EP[0-9])\\b", RegexOptions.IgnoreCase) ? "ControllerFault" : "FileError");
        // Argument, format and overflow errors give InvalidParameters whether or not their message
        // is technical. Other exception types with technical messages fall back to SafeFallback
        // instead.
        if ((current is ArgumentException || current is FormatException || current is OverflowException) && HasTechnicalDetail(current.Message))
            return T("InvalidParameters");
        if (HasTechnicalDetail(current.Message)) return SafeFallback(fallback);
        if (current is ArgumentException || current is FormatException || current is OverflowException) return T("InvalidParameters");
        if (current is NotSupportedException) return T("Unsupported");
        return SafeFallback(fallback);
    }

    /// <summary>
    /// Returns a text only for failures this class positively recognizes, and null otherwise, so
    /// the caller can keep its own handling. Ordinary cancellations, input-wait timeouts and
    /// file-path errors are always left to the caller.
    /// </summary>
    public static string? FormatKnownExecutionFailure(Exception? error)
    {
        if (error is null) return null;
        Exception current = CurrentFailure(error)!;
        Log(error + DiagnosticContext(current));
        // && binds tighter than ||. So the condition is true for a cancellation without the
        // wire-uncertain flag, and for any input-wait timeout. A cancellation whose output write
        // may have reached the wire is still reported.
        if (current is OperationCanceledException &&
                current.Data["CC3D.IoWrite.WireUncertain"] is not true ||
            current.GetType().FullName == "TELVIBEX.Laser.Protocol.CC3D.CC3DInputWaitTimeoutException")
            return null;
        if (FormatExecutionContextFailure(current) is { } contextFailure) return contextFailure;
        // Missing files, missing folders, and IOExceptions whose message contains a drive-letter
        // or UNC path are treated as file problems, not execution failures.
        if (current is FileNotFoundException or DirectoryNotFoundException ||
            current is IOException &&
            Regex.IsMatch(current.Message ?? "", @"(?:\b[A-Z]:[\\/]|\\\\[^\\\r\n]+\\)", RegexOptions.IgnoreCase))
            return null;
        return FormatPreparationFailure(current.Message) ??
            FormatControllerTransportFailure(current) ??
            FormatFiberSequenceFailure(current.Message);
    }

    /// <summary>
    /// Unwraps only aggregate, reflection-invocation and type-initializer wrappers. Any other
    /// exception with an inner exception is returned as it is, so its own message and Data are
    /// used.
    /// </summary>
    private static Exception? CurrentFailure(Exception? error)
    {
        Exception? current = error;
        while (current?.InnerException is not null)
        {
            if (current is AggregateException aggregate)
            {
                // Flatten merges nested aggregates, so a single step reaches a real failure. There
                // is always at least one inner exception here, because the loop condition requires
                // InnerException to be set.
                ReadOnlyCollection<Exception> inner = aggregate.Flatten().InnerExceptions;
                // Prefer the first failure that is not a cancellation.
                current = inner.FirstOrDefault(item => item is not OperationCanceledException) ?? inner[0];
            }
            else if (current is System.Reflection.TargetInvocationException or TypeInitializationException)
                current = current.InnerException;
            else break;
        }
        return current;
    }

    /// <summary>
    /// Recognizes failures described by Data flags and numeric fields rather than by message text.
    /// It runs before the message-based recognizers, so structured context wins over wording.
    /// </summary>
    private static string? FormatExecutionContextFailure(Exception current)
    {
        // Unconfirmed marking progress changes how safety messages about a lost board are worded,
        // so it is read before the safety check.
        bool progressUnconfirmed = current.Data["CC3D.Marking.ProgressUnconfirmed"] is true;
        if (FormatSafetyFailure(current.Message, progressUnconfirmed) is { } safety) return safety;
        if (progressUnconfirmed)
            return T("MarkProgressUnconfirmed");
        if (current.Data["CC3D.Preparation.ReadFailed"] is true)
            return T("StartStatusReadFailed");
        if (current.Data["CC3D.DeviceChannel.InUse"] is true)
            return T("ControllerChannelInUse");
        if (current.Data["CC3D.IoWrite.WireUncertain"] is true)
            return T("OutputWriteUncertain");
        if (FormatControllerCommandFailure(current) is { } command) return command;
        if (FormatControllerListFailure(current) is { } list) return list;
        if (current.Data["SOLROVIA.AxisExecutionFault"] is true)
            return T("AxisExecutionFault");
        if (FormatControllerSummaryFailure(current) is { } summary) return summary;
        // A fiber-sequence interruption defers to the cleanup or stop failure stored with it, if
        // any, because that failure explains why the sequence could not end cleanly. The
        // ReferenceEquals check prevents formatting the same exception again in a loop.
        if (current is not OperationCanceledException &&
            current.Data[FiberSequenceInterruptedContextKey] is true)
        {
            Exception? cleanup = current.Data["CC3D.Optical.StopFailure"] as Exception ??
                current.Data["CC3D.List.CleanupFailure"] as Exception;
            if (cleanup is not null && !ReferenceEquals(cleanup, current))
                return Format(cleanup);
            // Without a cleanup failure, transport wording is preferred, and the generic fiber
            // interruption text is used only when no transport keyword or timeout appears.
            return FormatControllerTransportFailure(current) ?? T("FiberSequenceInterrupted");
        }
        return null;
    }

    /// <summary>
    /// Formats a bare message string for display. Text without technical markers passes through
    /// unchanged and is not logged. Known rotary or lens sentences are replaced even though they
    /// contain no technical markers.
    /// </summary>
    public static string ForDisplay(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return message ?? "";
        string? known = FormatRotaryFailure(message) ?? FormatLensHeightFailure(message);
        if (known is not null)
        {
            Log(message!);
            return known;
        }
        if (!HasTechnicalDetail(message)) return message!;
        Log(message!);
        return FormatSafetyFailure(message) ?? FormatPreparationFailure(message) ??
            FormatControllerTransportFailure(new IOException(message)) ?? FormatFiberSequenceFailure(message) ?? T(Classify(message) ?? "Generic");
    }

    /// <summary>Localizes an operator-visible notice, retaining only public device names.</summary>
    public static string ForNotice(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return message ?? "";
        string? known = FormatSafetyFailure(message) ?? FormatPreparationFailure(message) ??
            FormatFiberSequenceFailure(message);
        if (known is not null)
        {
            Log(message!);
            return known;
        }
        // The controller token in notices is replaced by a per-language word chosen from the
        // current language pack id. Unknown or null pack ids use the English word.
        string controller = LangManager.CurrentPackId?.ToLowerInvariant() switch
        {
            "chs" or "cht" => "控制器",
            "jan" => "コントローラー",
            "korean" => "컨트롤러",
            _ => "controller",
        };
        string sanitized = Regex.Replace(message!, "CC3D", controller, RegexOptions.IgnoreCase);
        // A notice is sent through the full ForDisplay path only if it still looks technical after
        // the replacement and either maps to a known category or carries exception, stack or
        // opcode markers. Otherwise the replaced text is returned.
        if (HasTechnicalDetail(sanitized) &&
            (Classify(sanitized) is not null ||
                Regex.IsMatch(sanitized, @"Exception|stack\s*trace|\bat\s+[\w.]+\(|\.cs(?:proj)?(?::|\s|$)|recent\s+opcodes|FrameHex|opcode",
                    RegexOptions.IgnoreCase)))
            return ForDisplay(message);
        return sanitized;
    }

    /// <summary>
    /// Messages over 2000 characters are treated as technical without running the regex, which also
    /// bounds regex cost. Null or empty input is never technical.
    /// </summary>
    public static bool HasTechnicalDetail(string? message)
    {
        if (string.IsNullOrEmpty(message)) return false;
        if (message.Length > 2000) return true;
        try { return TechnicalDetail.IsMatch(message); }
        catch (RegexMatchTimeoutException) { return true; }
    }

    /// <summary>Writes a bounded technical trace without adding another visible error.</summary>
    public static void RecordDiagnostic(string? details)
    {
        if (!string.IsNullOrWhiteSpace(details)) Log(details);
    }

    /// <summary>
    /// Recognizes the fiber buffer-exhaustion sentence. After the sentence, only nothing at all or
    /// one of three known diagnostic suffixes is accepted. Any other trailing text means it is a
    /// different message, and null is returned.
    /// </summary>
    private static string? FormatFiberSequenceFailure(string? message)
    {
        const string boundary = "CC3D Fiber sequence exhausted its execution buffer before all records completed; stopped without restart or replay.";
        if (message is null || !message.StartsWith(boundary, StringComparison.Ordinal)) return null;
        string diagnostic = message[boundary.Length..];
        if (diagnostic.Length != 0 && !diagnostic.StartsWith(" 9F[", StringComparison.Ordinal) &&
            !diagnostic.StartsWith(" recent opcodes=", StringComparison.Ordinal) &&
            !diagnostic.StartsWith(" response[", StringComparison.Ordinal))
            return null;
        // A transport interruption may wrap this normalized list error; leave it to
        // the transport classifier.
        if (FormatControllerTransportFailure(new IOException(message)) is not null)
            return null;
        return T("FiberSequenceInterrupted");
    }

    /// <summary>
    /// Matches lowercase substrings in a fixed order. When marking progress is unconfirmed, the
    /// lost-board and unreadable-state cases report that instead, because the operator cannot tell
    /// how much was marked.
    /// </summary>
    private static string? FormatSafetyFailure(string? message, bool progressUnconfirmed = false)
    {
        string text = (message ?? "").ToLowerInvariant();
        if (text.Contains("safety door opened during the cc3d run", StringComparison.Ordinal)) return T("SafetyDoorOpened");
        if (text.Contains("db25 stop interlock latched during the cc3d run", StringComparison.Ordinal)) return T("SafetyStopInput");
        if (text.Contains("configured stop input is active during the cc3d run", StringComparison.Ordinal))
            return T("SafetyConfiguredStopInput");
        if (text.Contains("configured pause input is active during the cc3d run", StringComparison.Ordinal))
            return T("SafetyPauseInput");
        if (text.Contains("cc3d input configuration is invalid.", StringComparison.Ordinal))
            return T("SafetyInputConfiguration");
        if (text.Contains("configured laser-ready input dropped during the cc3d run", StringComparison.Ordinal))
            return T("SafetyLaserReadyDropped");
        if (text.Contains("active cc3d board stopped responding during the run", StringComparison.Ordinal))
            return T(progressUnconfirmed ? "MarkProgressUnconfirmed" : "SafetyControllerUnavailable");
        if (text.Contains("unable to read the active cc3d board safety state", StringComparison.Ordinal))
            return T(progressUnconfirmed ? "MarkProgressUnconfirmed" : "SafetyStateUnavailable");
        return null;
    }

    /// <summary>
    /// Priority is stop-related wording, then transport keywords, then timeout. For example, "USB
    /// transfer timed out" gives Connection rather than Timeout, and "stop failed after USB reset"
    /// gives ControllerFault.
    /// </summary>
    private static string? FormatControllerTransportFailure(Exception error)
    {
        string message = error.Message ?? "";
        string text = message.ToLowerInvariant();
        bool transport = Regex.IsMatch(message, @"\b(?:USB|EP[2-6]|native completion|finishdataxfer|pinnedwrite|transport|communication|device path|wire.?uncertain|queued)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        bool stopStatus = text.Contains("stop operation", StringComparison.Ordinal) ||
            text.Contains("stop failed", StringComparison.Ordinal) ||
            text.Contains("stop cleanup", StringComparison.Ordinal);
        bool timeout = error is TimeoutException || text.Contains("timed out", StringComparison.Ordinal) ||
            text.Contains("timeout", StringComparison.Ordinal);
        if (stopStatus) return T("ControllerFault");
        if (transport) return T("Connection");
        return timeout ? T("Timeout") : null;
    }

    private static string? FormatControllerCommandFailure(Exception error)
    {
        // Both the command byte and the reason byte must be present and fit in a byte. Otherwise
        // this recognizer does not apply.
        if (!TryGetByte(error.Data[ControllerCommandContextKey], out byte command) ||
            !TryGetByte(error.Data[ControllerReasonContextKey], out byte reason)) return null;
        string stage = ControllerStagePrefix(error);
        // This text is built for every call, even when the command switch below does not use it.
        // An unlisted command 0x1F is shown with "1F" inserted into the CommandUnknown text.
        string unknownCommand = string.Format(CultureInfo.CurrentCulture, T("CommandUnknown"), command.ToString("X2", CultureInfo.InvariantCulture));
        string commandText = command switch
        {
            0x00 => T("CommandJumpSpeed"),
            0x01 => T("CommandMarkSpeed"),
            0x02 => T("CommandLaserDelay"),
            0x03 => T("CommandScannerDelay"),
            0x72 => error.Data[ControllerCommandPurposeContextKey] as string == "PolygonDelay" ? T("CommandPolygonDelay") : T("CommandCorrection"),
            0x9A or 0xA5 => error.Data[ControllerCommandPurposeContextKey] as string == "PolygonDelay" ? T("CommandPolygonDelay") : unknownCommand,
            0x86 => T("CommandStart"),
            0xB7 => T("CommandAxisMove"),
            0xB8 => T("CommandAxisParameters"),
            _ => unknownCommand
        };
        string reasonText = reason switch
        {
            0x01 => T("CommandReasonUnsupported"),
            0x02 => T("CommandReasonInvalidParameter"),
            0x03 => T("CommandReasonBusy"),
            0x04 => T("CommandReasonStorage"),
            0x05 => T("CommandReasonHardware"),
            0x06 => T("CommandReasonClock"),
            0x07 => T("CommandReasonAuthorization"),
            _ => T("CommandReasonUnknown")
        };
        return stage + string.Format(CultureInfo.CurrentCulture, T("ControllerCommandFailure"), commandText, reasonText);
    }

    private static string? FormatControllerListFailure(Exception error)
    {
        // Applies only when the list summary has bit 0x0020 set and bit 0x0040 clear. For example,
        // summary 0x0020 qualifies, while 0x0060 is left to the summary recognizer.
        if (!TryGetUInt16(error.Data[ControllerListRecordContextKey], out ushort record) ||
            !TryGetUInt16(error.Data[ControllerListSummaryContextKey], out ushort summary) ||
            (summary & 0x0020) == 0 || (summary & 0x0040) != 0)
            return null;
        // Records 47 and 72 are axis records; a known command byte keeps the
        // generic list record wording.
        bool axisRecord = record is 47 or 72;
        // Record 47 without a command byte in Data, at stage "Execution", gives the
        // AxisListCurrentFault text. Record 10 always gives ControllerListRecordFailure. Both
        // values are inserted as four hex digits, for example "0020" and "002F".
        bool axisFault = axisRecord && !TryGetByte(error.Data[ControllerCommandContextKey], out _);
        string? listStage = error.Data[ControllerStageContextKey] as string;
        string key = axisFault && listStage == "Preparation" ? "AxisListPreparationFault" :
            axisFault && listStage == "Execution" ? "AxisListCurrentFault" :
            axisFault ? "AxisListUnspecifiedFault" : "ControllerListRecordFailure";
        // The stage-specific axis texts already name the stage, so only the generic texts get the
        // stage prefix.
        string prefix = key is "ControllerListRecordFailure" or "AxisListUnspecifiedFault" ? ControllerStagePrefix(error) : "";
        return prefix + string.Format(CultureInfo.CurrentCulture, T(key),
            summary.ToString("X4", CultureInfo.InvariantCulture), record.ToString("X4", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Data values that are not one of these three strings, including non-string values, give no
    /// prefix.
    /// </summary>
    private static string ControllerStagePrefix(Exception error) => error.Data[ControllerStageContextKey] switch
    {
        "Preparation" => T("PreparationPrefix"),
        "Execution" => T("ExecutionPrefix"),
        "Stop" => T("StopPrefix"),
        _ => ""
    };

    /// <summary>
    /// Each set readiness bit adds one label. For example, summary 0x0140 gives the command and
    /// clock labels joined with " / ", followed by the diagnostic action text. Bits outside 0x01E0
    /// are ignored, and with none set the method returns null.
    /// </summary>
    private static string? FormatControllerSummaryFailure(Exception error)
    {
        if (!TryGetUInt16(error.Data[ControllerSummaryContextKey], out ushort summary)) return null;
        List<string> labels = [];
        if ((summary & 0x0040) != 0) labels.Add(T("ReadinessCommand"));
        if ((summary & 0x0020) != 0) labels.Add(T("ReadinessList"));
        if ((summary & 0x0080) != 0) labels.Add(T("ReadinessCorrection"));
        if ((summary & 0x0100) != 0) labels.Add(T("ReadinessClock"));
        return labels.Count == 0
            ? null
            : ControllerStagePrefix(error) + string.Join(" / ", labels) + T("DiagnosticAction");
    }

    /// <summary>
    /// Accepts only integer and enum values. Negative values and values above 65535 throw inside
    /// Convert and are reported as false, with the output set to 0.
    /// </summary>
    private static bool TryGetUInt16(object? value, out ushort number)
    {
        if (value is byte or sbyte or short or ushort or int or uint or long or ulong or System.Enum)
            try { number = Convert.ToUInt16(value, CultureInfo.InvariantCulture); return true; }
            catch (OverflowException) { }
        number = 0;
        return false;
    }

    /// <summary>
    /// Same rule as TryGetUInt16, but limited to 0–255. For example, an int 300 or a short -1
    /// returns false.
    /// </summary>
    private static bool TryGetByte(object? value, out byte number)
    {
        if (value is byte or sbyte or short or ushort or int or uint or long or ulong or System.Enum)
            try { number = Convert.ToByte(value, CultureInfo.InvariantCulture); return true; }
            catch (OverflowException) { }
        number = 0;
        return false;
    }

    /// <summary>
    /// Both sentences are compared exactly and case-sensitively, so any change in wording by the
    /// thrower stops the match.
    /// </summary>
    private static string? FormatLensHeightFailure(string? message)
    {
        if (string.Equals(message, "The selected empty lens supports only design Z = 0. Select a focus-calibrated lens before processing nonzero heights.", StringComparison.Ordinal))
            return T("EmptyLensHeight");
        if (string.Equals(message, "The selected XYOnly lens supports only design Z = 0. Calibrate and select a focus-capable lens before processing non-zero heights.", StringComparison.Ordinal))
            return T("XyOnlyLensHeight");
        return null;
    }

    /// <summary>
    /// Rotary and lens sentences are tried first. Then lowercase substrings describe preparation
    /// problems, with readiness and correction-grid messages parsed in more detail.
    /// </summary>
    private static string? FormatPreparationFailure(string? message)
    {
        if (FormatRotaryFailure(message) is { } rotary) return rotary;
        if (FormatLensHeightFailure(message) is { } lensHeight) return lensHeight;
        string text = (message ?? "").ToLowerInvariant();
        // These fragments are matched on the lowercased text. Lowercasing leaves CJK characters
        // unchanged, so they still match.
        if (text.Contains("区域畸变细分后的运动时长", StringComparison.Ordinal) ||
            text.Contains("曲面补偿后的运动时间无法编码", StringComparison.Ordinal))
            return T("InterpolationTiming");
        if (text.Contains("cc3d program is not ready; this job cannot be prepared", StringComparison.Ordinal))
            return T("PreparationProgramNotReady");
        if (text.Contains("the cc3d board is busy; configuration and its existing job were preserved", StringComparison.Ordinal))
            return T("PreparationControllerBusy");
        // Unlike the other checks here, this one requires the whole lowercased message to equal
        // the sentence.
        if (text == "the configured input safety interlock is active.")
            return T("PreparationInputInterlock");
        if (text.Contains("cc3d correction upload requires an empty, unreserved list pool", StringComparison.Ordinal))
            return T("PreparationQueuedWork");
        if (text.Contains("cc3d control_allowed is not 1; the list was not sent", StringComparison.Ordinal))
            return T("PreparationControlAuthorization");
        if (text.Contains("cc3d readiness check failed", StringComparison.Ordinal))
        {
            if (text.Contains("connection/authentication unavailable", StringComparison.Ordinal))
                return T("ReadinessConnection");
            if (text.Contains("0x90 summary response unavailable", StringComparison.Ordinal))
                return T("ReadinessSummary");
            if (text.Contains("0x9d input response unavailable", StringComparison.Ordinal))
                return T("ReadinessInputs");
            if (text.Contains("configured laser-ready input is inactive", StringComparison.Ordinal))
                return T("ReadinessLaserInput");
            // Several readiness flags can appear together. Each adds a label, and with none
            // recognized a single unknown label is used, so the result is never just the prefix.
            var labels = new List<string>();
            if (text.Contains("command_error", StringComparison.Ordinal)) labels.Add(T("ReadinessCommand"));
            if (text.Contains("list_execution_error", StringComparison.Ordinal) ||
                text.Contains("list_unsupported", StringComparison.Ordinal)) labels.Add(T("ReadinessList"));
            if (text.Contains("correction_invalid", StringComparison.Ordinal)) labels.Add(T("ReadinessCorrection"));
            if (text.Contains("rtc_error", StringComparison.Ordinal)) labels.Add(T("ReadinessClock"));
            if (labels.Count == 0) labels.Add(T("ReadinessUnknown"));
            return T("PreparationPrefix") + string.Join(" / ", labels) + T("DiagnosticAction");
        }
        if (!text.Contains("cc3d correction-grid", StringComparison.Ordinal)) return null;
        if (text.Contains("response timed out", StringComparison.Ordinal)) return T("CorrectionTimeout");
        // The original message is matched without case sensitivity. For example, "correction-grid
        // 0x00ab failed with crc" gives the checksum reason with stage "00AB" inserted.
        Match match = Regex.Match(message!, @"correction-grid\s+0x(?<stage>[0-9a-f]{4})\s+failed with\s+(?<reason>[a-z]+)\b",
            RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        string reason = match.Groups["reason"].Value.ToLowerInvariant() switch
        {
            "state" => T("CorrectionState"),
            "parameter" => T("CommandReasonInvalidParameter"),
            "offset" => T("CorrectionOffset"),
            "parse" => T("CorrectionParse"),
            "crc" => T("CorrectionChecksum"),
            "hardware" => T("CommandReasonHardware"),
            _ => T("CommandReasonUnknown")
        };
        return string.Format(CultureInfo.CurrentCulture, T("CorrectionFailure"), reason,
            match.Groups["stage"].Value.ToUpperInvariant());
    }

    private static string? FormatRotaryFailure(string? message)
    {
        // A firmware version of exactly eight hex digits must end the sentence, and it is shown in
        // uppercase. Other rotary sentences must match exactly and with the same case.
        Match match = Regex.Match(message ?? "",
            @"^R positioning has no commissioned contract for firmware 0x(?<version>[0-9a-f]{8})\.$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (match.Success)
            return string.Format(CultureInfo.CurrentCulture, T("RotaryHostFirmwareRule"),
                match.Groups["version"].Value.ToUpperInvariant());
        string? key = message switch
        {
            "R B8 readback differs from requested parameters." => "RotaryParameterMismatch",
            "R input polarity readback failed; no motion was sent." => "RotaryInputMismatchBeforeMotion",
            "R input polarity changed before motion; no motion was sent." => "RotaryInputMismatchBeforeMotion",
            "R input polarity changed during the job." => "RotaryInputChanged",
            "R input polarity changed during motion." => "RotaryInputChanged",
            "R output counter changed since the captured position; no motion was sent." => "RotaryInitialCounterChanged",
            "R requires a ready idle controller with no pending waits or errors." => "RotaryControllerNotIdle",
            "R requires an idle complete empty LIST pool; existing work was not cleared." => "RotaryPendingWork",
            "R did not confirm the finite output target and stopped state." => "RotaryTargetUnconfirmed",
            _ => null,
        };
        return key is null ? null : T(key);
    }

    /// <summary>
    /// Keyword classification on lowercased text. The first rule that matches wins, so "readback"
    /// in a message about output counters gives ControllerFault, not UnknownPosition.
    /// </summary>
    private static string? Classify(string? message)
    {
        string text = (message ?? "").ToLowerInvariant();
        bool Has(params string[] parts) => parts.Any(p => text.Contains(p, StringComparison.Ordinal));
        if (Has("quantizes to zero xyz", "stationary burn", "sub-resolution generated samples")) return "SubResolutionMotion";
        if (Has("requires an explicit positive pulse width or an explicit supported cw request")) return "RequiredPulseWidth";
        if (Has("list fault", "controller state", "execution error", "controller fault", "list record", "input polarity", "readback", "b8 failure")) return "ControllerFault";
        if (Has("output counter changed")) return "UnknownPosition";
        if (Has("position unknown", "unknown position", "当前位置未知", "位置不明")) return "UnknownPosition";
        // A limit needs both an overrun word and a travel, limit, position or range word. For
        // example, "target exceeds travel limit" is classified as Limit.
        if (Has("outside", "exceeds", "超出", "越界") && Has("travel", "limit", "position", "行程", "限位", "范围")) return "Limit";
        if (Has("already active", "busy", "owns the board", "another hardware", "another operation", "设备忙")) return "Busy";
        if (Has("disconnected", "device is not open", "unable to open", "no active board", "no active solrovia board",
            "not connected", "communication failed", "native completion failed", "usb transfer failed", "连接中断", "未连接"))
            return "Connection";
        if (Has("timeout", "timed out", "超时")) return "Timeout";
        if (Has("not supported", "unsupported", "不支持")) return "Unsupported";
        if (Has("invalid parameter", "invalid settings", "pulse scale", "参数无效")) return "InvalidParameters";
        return null;
    }

    private static bool IsShortLocalizedMessage(string? message)
    {
        // and binds tighter than or in the pattern below. A message qualifies when any character
        // lies in U+3040–U+9FFF (kana and CJK) or U+AC00–U+D7AF (Hangul syllables).
        if (string.IsNullOrWhiteSpace(message) || message.Length > 240 ||
            message.Contains('\n') || message.Contains('\r')) return false;
        foreach (char ch in message)
            if (ch is >= '\u3040' and <= '\u9fff' or >= '\uac00' and <= '\ud7af') return true;
        return false;
    }

    /// <summary>
    /// A caller-supplied fallback is used only if it is non-blank and free of technical markers.
    /// Otherwise the generic text is used.
    /// </summary>
    private static string SafeFallback(string? fallback)
    {
        return !string.IsNullOrWhiteSpace(fallback) && !HasTechnicalDetail(fallback) ? fallback : T("Generic");
    }

    private static string T(string key)
    {
        // LangManager.Get returning the lookup key unchanged is treated as "no translation". The
        // embedded table is then used, and after that the invariant generic text and finally a
        // fixed literal, so this method always returns some text.
        string resourceKey = "OperatorError_" + key;
        string localized = LangManager.Get(resourceKey);
        if (localized != resourceKey) return localized;
        return Resources.GetString(key, CultureInfo.GetCultureInfo(LangManager.EmbeddedFallbackCultureName)) ??
            Resources.GetString("Generic", CultureInfo.InvariantCulture) ?? "操作失败，尚未识别具体原因。请将此提示、操作时间和失败前的操作提供给售后定位。";
    }

    /// <summary>
    /// Choice of log folder, in order: the dedicated environment variable, a subfolder of the
    /// artifact folder variable, a per-process temp folder under test runners, and otherwise the
    /// local application data folder. Relative paths are resolved against the current directory.
    /// </summary>
    internal static string DiagnosticDirectory
    {
        get
        {
            string? configured = Environment.GetEnvironmentVariable(DiagnosticDirectoryEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
            string? artifactRoot = Environment.GetEnvironmentVariable("XD_SELF_DEBUG_ARTIFACT_DIR");
            if (!string.IsNullOrWhiteSpace(artifactRoot))
                return Path.Combine(Path.GetFullPath(artifactRoot), "operator-errors");
            if (IsTestProcess())
                return Path.Combine(Path.GetTempPath(), "SOLROVIA-TestDiagnostics",
                    Environment.ProcessId.ToString(CultureInfo.InvariantCulture), "operator-errors");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLROVIA", "Logs");
        }
    }

    private static bool IsTestProcess()
    {
        // A process is treated as a test run when its entry assembly name starts with a test host
        // prefix or when an NUnit framework assembly is loaded.
        string processName = Assembly.GetEntryAssembly()?.GetName().Name ?? "";
        return processName.StartsWith("testhost", StringComparison.OrdinalIgnoreCase) ||
               processName.StartsWith("vstest", StringComparison.OrdinalIgnoreCase) ||
               AppDomain.CurrentDomain.GetAssemblies().Any(assembly =>
                   string.Equals(assembly.GetName().Name, "nunit.framework", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Adds bounded non-deserializable failure context to the operator log.</summary>
    private static string DiagnosticContext(Exception error)
    {
        // Only known keys with expected types or values are copied. A request string is added only
        // when it matches one of two fixed hex layouts. The result starts with a newline, so it
        // sits on its own line under the exception text.
        List<string> parts = [];
        if (error.Data[FiberSequenceInterruptedContextKey] is true) parts.Add("fiberSequenceInterrupted=true");
        if (error.Data["CC3D.IoWrite.WireUncertain"] is true)
        {
            parts.Add("gpioWireUncertain=true");
            if (error.Data["CC3D.IoWrite.Request"] is string request &&
                Regex.IsMatch(request, "^(?:AD06[0-9A-F]{8}|AF04[0-9A-F]{4})$", RegexOptions.CultureInvariant))
                parts.Add("gpioRequest=" + request);
            if (error.Data["CC3D.IoWrite.ConfirmedMask"] is ushort confirmedMask)
                parts.Add("gpioConfirmedMask=" + confirmedMask.ToString("X4", CultureInfo.InvariantCulture));
            if (error.Data["CC3D.IoWrite.PulseReturned"] is bool pulseReturned)
                parts.Add("gpioPulseReturned=" + pulseReturned);
        }
        if (error.Data[RotaryStageContextKey] is string rotaryStage &&
            rotaryStage is "Prepare" or "SegmentMark" or "SegmentMove")
            parts.Add("rotaryStage=" + rotaryStage);
        if (error.Data[ControllerStageContextKey] is string stage && stage is "Preparation" or "Execution" or "Stop")
            parts.Add("stage=" + stage);
        if (TryGetUInt16(error.Data[ControllerSummaryContextKey], out ushort summary))
            parts.Add("summary=" + summary.ToString("X4", CultureInfo.InvariantCulture));
        if (TryGetByte(error.Data[ControllerCommandContextKey], out byte command))
            parts.Add("command=" + command.ToString("X2", CultureInfo.InvariantCulture));
        if (error.Data[ControllerCommandPurposeContextKey] is string commandPurpose &&
            commandPurpose == "PolygonDelay")
            parts.Add("commandPurpose=PolygonDelay");
        if (TryGetByte(error.Data[ControllerReasonContextKey], out byte reason))
            parts.Add("reason=" + reason.ToString("X2", CultureInfo.InvariantCulture));
        if (TryGetUInt16(error.Data[ControllerListRecordContextKey], out ushort record))
            parts.Add("listRecord=" + record.ToString("X4", CultureInfo.InvariantCulture));
        if (TryGetUInt16(error.Data[ControllerListSummaryContextKey], out ushort listSummary))
            parts.Add("listStatus=" + listSummary.ToString("X4", CultureInfo.InvariantCulture));
        return parts.Count == 0 ? "" : Environment.NewLine + string.Join(" ", parts);
    }

    private static void Log(string details)
    {
        try
        {
            // The folder is read inside the lock, so a changed environment variable creates a new
            // deduplication key, and the same text is written once per folder.
            lock (LogLock)
            {
                string directory = DiagnosticDirectory;
                string key = directory + '\n' + details;
                if (Logged.Contains(key)) return;
                Directory.CreateDirectory(directory);
                // One log file per local calendar day. Each entry gets a timestamp, process id,
                // assembly version and run mode header.
                string path = Path.Combine(directory, "operator-errors-" + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                string? version = typeof(OperatorErrorText).Assembly.GetName().Version?.ToString();
                string mode = IsTestProcess() ? "test" : "application";
                File.AppendAllText(path, $"{DateTimeOffset.Now:o} pid={Environment.ProcessId} version={version} mode={mode}{Environment.NewLine}{details}{Environment.NewLine}{Environment.NewLine}", new UTF8Encoding(false));
                // Clearing, rather than evicting single entries, keeps the set at 513 entries or
                // fewer. Afterwards, earlier messages can be written again. A key is added only
                // after a successful write, so a failed write is retried the next time the same
                // text is logged.
                if (Logged.Count > 512) Logged.Clear();
                Logged.Add(key);
            }
        }
        catch
        {
            // The normalized dialog remains authoritative even if the diagnostic sink fails.
        }
    }
}
