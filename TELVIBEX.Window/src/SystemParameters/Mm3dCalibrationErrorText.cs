/*
 * Turns an exception from a calibration step into a single message for the operator. Format lets
 * OperatorErrorText handle null and known execution failures. Anything else goes to FormatCore,
 * and its result is passed through OperatorErrorText.ForDisplay. FormatCore unwraps wrapper
 * exceptions, then tries exact messages, message shapes parsed by regex, exception types and
 * finally lowercase keyword lists, in a fixed order where the first match wins. Each result is
 * localized text looked up through T. FormatSourceCoordinate is internal and returns null when a
 * message has neither source-coordinate shape.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Windows.Controls;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Converts exceptions thrown during MM3D calibration into operator text.
/// </summary>
internal static class Mm3dCalibrationErrorText
{
    internal static string Format(Exception error)
    {
        // A non-null result from FormatKnownExecutionFailure beats every local rule; FormatCore
        // runs only when that result is null.
        return error is null
            ? OperatorErrorText.Format(error)
            : OperatorErrorText.FormatKnownExecutionFailure(error) is { } domainText
                ? domainText
                : OperatorErrorText.ForDisplay(FormatCore(error));
    }

    private static string FormatCore(Exception error)
    {
        // Only AggregateException, TargetInvocationException and TypeInitializationException are
        // peeled. Any other exception stops the loop, so its own message is used even if it has an
        // inner exception.
        while (error.InnerException is not null)
        {
            if (error is AggregateException aggregate)
            {
                // Flatten merges nested aggregates. The first failure that isn't a cancellation is
                // chosen, so a cancelled sibling can't hide the real cause; if all of them are
                // cancellations, the first one is used.
                ReadOnlyCollection<Exception> inner = aggregate.Flatten().InnerExceptions;
                error = inner.FirstOrDefault(item => item is not OperationCanceledException) ?? inner[0];
                continue;
            }

            if (error is not (TargetInvocationException or TypeInitializationException))
                break;

            error = error.InnerException;
        }

        string message = error.Message ?? "";
        string packId = LangManager.CurrentPackId;
        // Only the English phrases appended in the range and missing-measurement cases depend on
        // this flag; every other pack id gets the other wording.
        bool english = packId is "Enu" or "Ara" or "Esp" or "Fra" or "Vie";
        // Exact matches come before the keyword scan, which would otherwise map this message to
        // ErrorFocusData through "focus" and the next one to ErrorControllerRange through
        // "overflow".
        if (message == "Enter a finite focus compensation in millimetres.")
            return T("ErrorZCompensationNumber");
        if (message == "The Z compensation cannot be represented in the calibration table.")
            return T("ErrorZCompensationNumericOverflow");
        // Checked early so these messages keep their axis and numbers instead of falling into a
        // generic keyword rule.
        if (FormatSourceCoordinate(message) is { } sourceCoordinateMessage)
            return sourceCoordinateMessage;
        // This exact message wins even when it arrives as an OperationCanceledException, because
        // the type test comes after it.
        if (message == "Calibration trial ended without a stop request.") return T("ErrorTrialInterrupted");
        if (error is OperationCanceledException) return T("Stopped");
        if (message is "The native trial exceeds the shared CC3D point budget." or "The native point fill exceeds the shared CC3D point budget.")
            return T("ErrorTrialGeometryBudget");
        if (message.Contains("Grid focus steps require", StringComparison.Ordinal))
            return T("GridFocusMappingRequired");
        if (message.Contains("Activate the calibration laser scene", StringComparison.Ordinal))
            return T("ParametersActivateScene");
        // Unlike most nearby checks, this one ignores case.
        if (message.Contains("correction-grid", StringComparison.OrdinalIgnoreCase))
            return T("ErrorGridDownload");
        // Both the prefix and an endpoint or USB marker are needed. A USB message without the
        // prefix reaches the keyword scan instead and becomes ErrorBoardConnection.
        if (message.StartsWith("CC3D", StringComparison.OrdinalIgnoreCase) &&
            (message.Contains(" EP", StringComparison.OrdinalIgnoreCase) || message.Contains("USB", StringComparison.OrdinalIgnoreCase)))
        {
            return T("ErrorBoardTransfer");
        }
        // A missing file whose message starts with one of the two listed prefixes is skipped here
        // so a later rule can return its text unchanged. Otherwise only the file name is appended,
        // so a FileName of "dir/a.cor" adds "：a.cor".
        if (error is FileNotFoundException missingFile &&
            !message.StartsWith("找不到校正样档", StringComparison.Ordinal) &&
            !message.StartsWith("找不到已选择的校正样档", StringComparison.Ordinal))
            return T("ErrorFileMissing") + (string.IsNullOrWhiteSpace(missingFile.FileName) ? "" : "：" + Path.GetFileName(missingFile.FileName));
        // DirectoryNotFoundException derives from IOException, so it has to be tested before the
        // general IOException rule.
        if (error is DirectoryNotFoundException)
            return T("ErrorDirectoryMissing");
        if (error is CC3DListSessionException)
            return OperatorErrorText.Format(error);
        // These messages already explain the exact file mismatch and preserve the package detail.
        if (error is InvalidDataException &&
            (message.StartsWith("校正样档", StringComparison.Ordinal) ||
             message.StartsWith("校正样图", StringComparison.Ordinal) ||
             message.StartsWith("__Mark1 没有", StringComparison.Ordinal) ||
             message.StartsWith("__Mark2 没有", StringComparison.Ordinal)))
        {
            return message;
        }
        // Every FileNotFoundException is settled by this rule or the one above, so none of them
        // reaches the IOException rule.
        if (error is FileNotFoundException staleSelectedFile &&
            (message.StartsWith("找不到校正样档", StringComparison.Ordinal) ||
             message.StartsWith("找不到已选择的校正样档", StringComparison.Ordinal)))
        {
            return message;
        }
        // Other IOExceptions end here, including InvalidDataException whose message lacks the
        // listed prefixes.
        if (error is IOException)
            return T("ErrorFileAccess");
        // Without "path" or "file" in the message, this exception goes on to the keyword scan and,
        // if no keyword matches, ends at the type fallback below.
        if (error is UnauthorizedAccessException && (message.Contains("path", StringComparison.OrdinalIgnoreCase) || message.Contains("file", StringComparison.OrdinalIgnoreCase)))
            return T("ErrorFileAccess");

        // Defend against third-party argument exceptions with localized text but no localizable ParamName.
        Match firstChinese = Regex.Match(message, @"[\u3400-\u9fff]");
        // A CJK ideograph within the first 13 characters marks the message as already localized.
        // The trailing " (Parameter 'name')" and everything after it are cut, so "abcd<ideographs>
        // (Parameter 'k')" keeps only the text before the suffix.
        if (firstChinese.Success && firstChinese.Index <= 12)
            return Regex.Replace(message, @"\s*\(Parameter '[^']+'\)(?:[\s\S]*)$", "").Trim();

        // ParamName is compared in lowercase: "k" maps to ErrorK, the four count and size names
        // map to ErrorDensity, and any other name falls through. An ActualValue of 0 with an
        // English pack gives the ErrorK text plus " Current value: 0".
        if (error is ArgumentOutOfRangeException range &&
            range.ParamName?.ToLowerInvariant() is { } paramName &&
            ((paramName == "k" ? "ErrorK" :
              paramName is "ringcount" or "count" or "gridsize" or "size" ? "ErrorDensity" :
              null) is { } rangeKey))
        {
            return T(rangeKey) + (range.ActualValue is null ? ""
                : (english ? " Current value: " : " 当前值：") +
                  Convert.ToString(range.ActualValue, System.Globalization.CultureInfo.CurrentCulture));
        }

        // Both captured values are passed on as text, unparsed, into the ErrorCoordinateDetail
        // format.
        Match coordinate = Regex.Match(message, @"Coordinate ([^\r\n]+) mm is outside the signed CC3D field for ([^\r\n]+) mm");
        if (coordinate.Success)
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, T("ErrorCoordinateDetail"), coordinate.Groups[1].Value, coordinate.Groups[2].Value.TrimEnd('.'));
        Match residual = Regex.Match(message, @"Independent max error ([^\s]+) mm exceeds tolerance");
        if (residual.Success)
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, T("ErrorResidualDetail"), residual.Groups[1].Value);

        // The text after the fixed prefix is the measurement name, which MeasurementName turns
        // into a readable label.
        if (message.StartsWith("Enter a finite measured value: ", StringComparison.Ordinal))
            return T("ErrorMissingMeasurement") + "：" + MeasurementName(message["Enter a finite measured value: ".Length..], english);

        // The message is lowercased once, so every keyword must be lowercase. Has uses ordinal
        // substring matching, and the first list that hits wins: "USB timeout" becomes
        // ErrorBoardConnection, not ErrorTimeout.
        string text = message.ToLowerInvariant();
        static bool Has(string text, string[] parts) => parts.Any(text.Contains);
        if (Has(text, ["positive trial power", "powerpercent", "power percent"])) return T("ErrorTrialPower");
        if (Has(text, ["pulse width", "pulsewidth", "whole-microsecond"])) return T("WholeMicrosecondsRequired");
        if (Has(text, ["already active", "another hardware", "owns the board", "stop the current trial", "stop the current", "busy"])) return T("ErrorDeviceBusy");
        if (Has(text, ["permission", "authorize", "authorization"])) return T("ErrorTrialPermission");
        if (Has(text, ["no active solrovia board", "disconnected", "usb", "no active board"])) return T("ErrorBoardConnection");
        if (Has(text, ["safety inputs", "interlock", "not ready", "emergency", "laserready"])) return T("ErrorSafetyNotReady");
        if (Has(text, ["laser type"])) return T("ErrorLaserType");
        // TimeoutException is tested only at this point, so a timeout whose message says "busy" is
        // reported as ErrorDeviceBusy.
        if (error is TimeoutException || Has(text, ["timeout", "timed out"])) return T("ErrorTimeout");
        if (Has(text, ["source lens", "source file", "base file changed", "source revision", "another source", "lens bundle changed"])) return T("ErrorSourceChanged");
        // Both a "reference focus" phrase and a change word must appear.
        if (Has(text, ["reference focus"]) && Has(text, ["changed", "remeasure"])) return T("ErrorReferenceFocusChanged");
        // "changed" is broad, so it comes after the more specific source and reference-focus
        // change rules above.
        if (Has(text, ["older", "changed", "different stage", "different calibration", "current round", "current calibration round"])) return T("ErrorInputsChanged");
        if (Has(text, ["preceding", "prerequisite", "compute the xy", "calculate the current", "already computed"])) return T("ErrorCalculateFirst");
        if (Has(text, ["shorter", "centre line", "center line", "work field", "working field", "calibration span"])) return T("ErrorMeasuredRange");
        if (Has(text, ["neutral", "reference z = 0", "reference z=0"])) return T("ErrorReferenceXY");
        if (Has(text, ["mechanical", "position confirmation", "position changed"])) return T("ErrorMechanicalPosition");
        if (Has(text, ["signed-16", "signed16", "signed-14", "overflows", "overflow", "outside signed"])) return T("ErrorControllerRange");
        if (Has(text, ["fold", "flipped", "singular", "ill-conditioned", "collapsed", "coverage", "outlier"])) return T("ErrorMeasuredShape");
        if (Has(text, ["select at least", "select the current", "selected-only"])) return T("ErrorSelectPosition");
        if (Has(text, ["focus", "stf", "height", "cfg", "centre/rings/corner"])) return T("ErrorFocusData");
        if (Has(text, ["duplicate", "missing", "target positions", "point number", "measurement ids", "columns", "template"])) return T("ErrorMeasurementTable");
        if (Has(text, ["300", "150", "visual", "photo", "multipoint"])) return T("ErrorVisualInput");
        if (Has(text, ["save to a new", "baseline must remain", "new correction file"])) return T("ErrorSaveNewFile");
        if (Has(text, [".cor file", "export the trial pattern", "unsupported", "format", "schema", "invalid"])) return T("ErrorCalibrationData");
        // The type fallbacks apply only when no keyword list matched.
        if (error is UnauthorizedAccessException or IOException) return T("ErrorFileAccess");
        if (error is JsonException or FormatException or ArgumentException) return T("ErrorCalibrationData");
        return T("ErrorGeneric");
    }

    /// <summary>
    /// Two message shapes share one template. The first gives explicit bounds. The second gives a
    /// total span that is split into symmetric bounds, so a span of 120 gives -60 and 60. The span
    /// is parsed in invariant culture; a non-finite or non-positive span, or a null message, gives
    /// null. The axis letter is uppercased, and "R" formatting keeps the halves round-trippable.
    /// </summary>
    internal static string? FormatSourceCoordinate(string? message)
    {
        Match solrovia = Regex.Match(
            message ?? "",
            @"^SOLROVIA source ([XY]) coordinate ([^\s]+) mm is outside the source field \[([^\s,]+),\s*([^\]\s]+)\] mm",
            RegexOptions.IgnoreCase);
        if (solrovia.Success)
        {
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                T("ErrorSolroviaSourceCoordinateDetail"),
                solrovia.Groups[1].Value.ToUpperInvariant(),
                solrovia.Groups[2].Value,
                solrovia.Groups[3].Value,
                solrovia.Groups[4].Value);
        }

        Match mm3d = Regex.Match(
            message ?? "",
            @"^(?:The\s+)?MM3D source ([XY]) mapping produced ([^\s]+) mm, outside the signed ([^\s]+) mm field",
            RegexOptions.IgnoreCase);
        if (mm3d.Success &&
            double.TryParse(
                mm3d.Groups[3].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double totalSpan) &&
            double.IsFinite(totalSpan) &&
            totalSpan > 0)
        {
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                T("ErrorSolroviaSourceCoordinateDetail"),
                mm3d.Groups[1].Value.ToUpperInvariant(),
                mm3d.Groups[2].Value,
                (-totalSpan / 2).ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                (totalSpan / 2).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }

        return null;
    }

    /// <summary>
    /// Maps the raw measurement name from the exception into a label in the chosen language; an
    /// unknown name gets a generic phrase.
    /// </summary>
    private static string MeasurementName(string name, bool english)
    {
        return english
            ? name switch
            {
                "A" or "B" or "C" or "D" => name + " direction distance",
                "validation X" or "X" => "X coordinate",
                "validation Y" or "Y" => "Y coordinate",
                "shorter centre line" => "shorter centre line",
                "X centre line" => "X centre line",
                "Y centre line" => "Y centre line",
                "mechanical Z" or "current measured mechanical Z" => "mechanical Z position",
                "trial plane Focus S" or "plane Focus S" or "plane COR focus delta S" => "planar focus compensation",
                "focus compensation S" or "trial focus compensation S" => "focus compensation",
                "+X multiplier" => "positive X scale",
                "-X multiplier" => "negative X scale",
                "+Y multiplier" => "positive Y scale",
                "-Y multiplier" => "negative Y scale",
                "X offset" or "X offset delta" => "X offset",
                "Y offset" or "Y offset delta" => "Y offset",
                "A/B/C/D" => "A/B/C/D distances",
                _ => "current measurement"
            }
            : name switch
            {
                "A" => "A 方向距离",
                "B" => "B 方向距离",
                "C" => "C 方向距离",
                "D" => "D 方向距离",
                "validation X" or "X" => "X 坐标",
                "validation Y" or "Y" => "Y 坐标",
                "shorter centre line" => "较短中心线",
                "X centre line" => "X 中心线",
                "Y centre line" => "Y 中心线",
                "mechanical Z" or "current measured mechanical Z" => "机械位置 Z",
                "trial plane Focus S" or "plane Focus S" or "plane COR focus delta S" => "平面焦点补偿 S",
                "focus compensation S" or "trial focus compensation S" => "焦点补偿 S",
                "+X multiplier" => "X 正向比例",
                "-X multiplier" => "X 负向比例",
                "+Y multiplier" => "Y 正向比例",
                "-Y multiplier" => "Y 负向比例",
                "X offset" or "X offset delta" => "X 偏移",
                "Y offset" or "Y offset delta" => "Y 偏移",
                "A/B/C/D" => "A/B/C/D 四向距离",
                _ => "当前测量项"
            };
    }

    private static string T(string key) => CalibrationText.T(key);
}
