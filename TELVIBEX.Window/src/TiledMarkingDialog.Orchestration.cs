/*
 * Compares a travel-editor draft with the machine settings and turns stage or controller
 * exceptions into operator messages and diagnostics. Stop and cleanup code attaches secondary
 * exceptions to a cancellation under fixed Data keys. The cancellation helpers follow those keys,
 * aggregate inners and inner exceptions to find the underlying failure. They stamp that failure
 * with a layer-output flag and the original cancellation, and can log the whole exception graph.
 * The reconnect checks decide whether a failure may wait for the device to return. ForTiling and
 * ForAxis map an exception to localized text by checking specific cases before falling back to
 * generic formatting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Holds travel values for an editor: the pair it started from, the pair last applied, and the
    /// raw text of the X and Y fields.
    /// </summary>
    internal sealed class TiledTravelEditorDraft
    {
        internal double OriginalX;
        internal double OriginalY;
        internal double AppliedX;
        internal double AppliedY;
        internal string XText;
        internal string YText;
        internal bool Custom;

        /// <summary>
        /// True when the machine's X and Y travel equal either the original or the applied pair.
        /// For example, machine 300/200 with original 300/200 matches even if the applied pair is
        /// 310/200.
        /// </summary>
        internal bool MatchesMachine(TiledMarkingSettings machine)
        {
            return Same(machine.XReference.TravelMm, machine.YReference.TravelMm, OriginalX, OriginalY)
                || Same(machine.XReference.TravelMm, machine.YReference.TravelMm, AppliedX, AppliedY);
        }

        private static bool Same(double x, double y, double otherX, double otherY)
        {
            // Both axes must differ by strictly less than 0.000001 mm; a difference of exactly
            // 0.000001 counts as different.
            return Math.Abs(x - otherX) < 0.000001d && Math.Abs(y - otherY) < 0.000001d;
        }
    }

    /// <summary>
    /// Converts stage/controller failures into messages that identify the
    /// responsible route and item using only existing localized terms.
    /// </summary>
    internal static class TiledMarkingErrorText
    {
        /// <summary>
        /// Data keys written onto failure exceptions by this class, so later handling can find the
        /// original cancellation and the layer-output flag.
        /// </summary>
        internal const string CancellationEvidenceKey = "CC3D.Tiling.CancellationEvidence";
        internal const string OutputFailureKey = "CC3D.Tiling.OwnedOutputFailure";
        internal const string LayerOutputFailureKey = "CC3D.Tiling.LayerOutputFailure";
        /// <summary>
        /// Data keys under which stop and cleanup code attaches a secondary exception to a
        /// cancellation; the searches below follow them in this order.
        /// </summary>
        private static readonly string[] CancellationFailureKeys =
        {
            "CC3D.Tiling.ExecutionFailure",
            "CC3D.Tiling.StopFailure",
            "CC3D.Tiling.FinalStopFailure",
            "CC3D.XY.StopFailure",
            "CC3D.XY.CleanupFailure",
            "CC3D.Optical.StopFailure",
            "CC3D.List.CleanupFailure"
        };

        /// <summary>
        /// Returns null for anything that is not a cancellation, and null when every exception in
        /// the graph is itself a cancellation. Otherwise it returns the first real failure, stamped
        /// with the evidence key. The evidence is written only once, so a later call keeps the
        /// first cancellation recorded.
        /// </summary>
        internal static Exception CancellationFailure(Exception error)
        {
            if (error is not OperationCanceledException) return null;
            var failure = FindFailure(error, []);
            if (failure is not null && HasLayerOutputFailure(error))
            {
                // A same-cancel close/card-motion raced ahead of ordinary
                // stop and conceals a laser fault. The close path can observe
                // this owned failure and must not dispose the controller.
                failure.Data[LayerOutputFailureKey] = true;
            }
            if (failure is not null && !failure.Data.Contains(CancellationEvidenceKey))
            {
                // The unclassified original cancellation remains the
                // fail-closed witness for a stop failure that superseded it
                // in this Cancel request. App records, does not release.
                failure.Data[CancellationEvidenceKey] = error;
            }
            return failure;
        }

        /// <summary>
        /// Depth-first search in which visited stops cycles and repeats. Aggregate inners are tried
        /// in order and the first hit wins. A non-cancellation is the answer itself. A cancellation
        /// is searched through its keyed secondary exceptions in array order, then its inner
        /// exception only if that is also a cancellation. For example, a cancellation whose
        /// Data["CC3D.XY.StopFailure"] holds an IOException yields that IOException.
        /// </summary>
        private static Exception FindFailure(Exception error, HashSet<Exception> visited)
        {
            if (error is null || !visited.Add(error)) return null;
            if (error is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    var failure = FindFailure(inner, visited);
                    if (failure is not null) return failure;
                }
                return null;
            }
            if (error is not OperationCanceledException)
            {
                return error;
            }
            foreach (string key in CancellationFailureKeys)
            {
                if (error.Data[key] is Exception supplied)
                {
                    var failure = FindFailure(supplied, visited);
                    if (failure is not null) return failure;
                }
            }
            return error.InnerException is OperationCanceledException inner2
                ? FindFailure(inner2, visited)
                : null;
        }

        /// <summary>
        /// Logs one entry per distinct exception, with a source path such as
        /// "cancelledRun.CC3D.XY.StopFailure.inner". Exception-valued Data entries are logged as
        /// type and message and then recursed into. Other values are logged as strings, and
        /// non-string keys are ignored. The evidence key is skipped because it points back at a
        /// cancellation already in the graph.
        /// </summary>
        internal static void RecordCancellationEvidence(Exception error, string eventName = "UI.CC3D.TilingCancellationFault")
        {
            try
            {
                var visited = new HashSet<Exception>();
                void Record(Exception current, string source)
                {
                    if (current is null || !visited.Add(current)) return;
                    var details = new Dictionary<string, object>
                    {
                        ["source"] = source
                    };
                    foreach (System.Collections.DictionaryEntry entry in current.Data)
                    {
                        if (entry.Key is not string key || key == CancellationEvidenceKey) continue;
                        if (entry.Value is Exception supplied)
                        {
                            details[key + ".type"] = supplied.GetType().FullName;
                            details[key + ".message"] = supplied.Message;
                            Record(supplied, source + "." + key);
                        }
                        else
                        {
                            details[key] = entry.Value?.ToString();
                        }
                    }
                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(eventName, null, details, current);
                    if (current is AggregateException aggregate)
                    {
                        for (int i = 0; i < aggregate.InnerExceptions.Count; i++)
                        {
                            Record(aggregate.InnerExceptions[i], source + ".aggregate[" + i.ToString() + "]");
                        }
                    }
                    else
                    {
                        Record(current.InnerException, source + ".inner");
                    }
                }
                Record(error, "cancelledRun");
            }
            catch
            {
                // Evidence is supplemental to the original operator failure.
            }
        }

        /// <summary>
        /// Iterative search with an explicit stack over inner exceptions, aggregate inners and
        /// keyed secondary failures. It returns true at the first exception flagged with boolean
        /// true, and false for null.
        /// </summary>
        internal static bool HasLayerOutputFailure(Exception error)
        {
            var visited = new HashSet<Exception>();
            var pending = new Stack<Exception>();
            if (error is not null) pending.Push(error);
            while (pending.Count != 0)
            {
                Exception current = pending.Pop();
                if (!visited.Add(current)) continue;
                if (current.Data[LayerOutputFailureKey] is bool failed && failed) return true;
                if (current.InnerException is not null) pending.Push(current.InnerException);
                if (current is AggregateException aggregate)
                {
                    foreach (Exception inner in aggregate.InnerExceptions) pending.Push(inner);
                }
                foreach (string key in CancellationFailureKeys)
                {
                    if (current.Data[key] is Exception supplied) pending.Push(supplied);
                }
            }
            return false;
        }

        internal static bool CanWaitForReconnect(Exception error)
        {
            // A primary communication failure can also leave its stop failure
            // as the device's final status. Waiting there would hide the
            // actionable USB fault behind an overlay that will never clear.
            if (HasLayerOutputFailure(error)) return false;
            // Otherwise waits only for a connection-loss message or a USB transfer timeout in the
            // inner-exception chain; aggregate inners are not examined here.
            if (IsConnectionLost(error)) return true;
            for (Exception current = error; current is not null; current = current.InnerException)
            {
                if (current is CC3DUsbTransferTimeoutException) return true;
            }
            return false;
        }

        /// <summary>A primary cancellation normally means the failure should
        /// be reported. Only a provider-observed stale handle may be upgraded
        /// when the stop attempt independently reported a communication loss;
        /// an unrelated InputWait timeout scavenge remains cancellation.</summary>
        internal static bool CanWaitForReconnect(Exception error, bool connectionChanged)
        {
            if (HasLayerOutputFailure(error)) return false;
            // A cancellation qualifies only when connectionChanged is set, even if its chain holds
            // a USB timeout. A non-cancellation qualifies on connectionChanged or on the
            // single-argument test.
            return error is OperationCanceledException
                ? connectionChanged
                : connectionChanged || CanWaitForReconnect(error);
        }

        /// <summary>
        /// Only IOException instances in the inner chain count, matched case-insensitively on these
        /// phrases; the same text on another exception type is ignored.
        /// </summary>
        internal static bool IsConnectionLost(Exception error)
        {
            for (Exception current = error; current is not null; current = current.InnerException)
            {
                string message = current.Message ?? string.Empty;
                if (current is IOException && (message.Contains("communication failed", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("native completion failed", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("device is not open", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("unable to open", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("disconnected", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }

        internal static string ForTiling(Exception error)
        {
            // The full exception text is recorded before any mapping. The checks then run in a
            // fixed order: controller fault, workpiece bounds, limit detail, connection loss and
            // then the type switch.
            TELVIBEX.Resources.Localization.OperatorErrorText.RecordDiagnostic(error.ToString());
            if (CC3DXYControllerFault.FromException(error).HasValue)
                return TELVIBEX.Resources.Localization.OperatorErrorText.Format(error);
            if (error is ArgumentException && error.Data["Tiling.WorkpieceBounds"] is TiledMarkingBounds)
            {
                return TilingText.T("ArtworkOutsideFixedWorkpiece");
            }
            string limit = LimitDetail(error);
            if (limit is not null) return limit;
            if (IsConnectionLost(error)) return TilingText.T("ConnectionLost");
            return error switch
            {
                CC3DInputWaitTimeoutException or CC3DUsbTransferTimeoutException => TELVIBEX.Resources.Localization.OperatorErrorText.Format(error),
                CC3DXYInPositionTimeoutException xy => TELVIBEX.Resources.Localization.XYControlText.F(
                    "ExternalArrivalTimeout",
                    TELVIBEX.Resources.Localization.XYControlText.T(xy.XInPosition ? "Arrived" : "NotArrived"),
                    TELVIBEX.Resources.Localization.XYControlText.T(xy.YInPosition ? "Arrived" : "NotArrived")),
                ArgumentOutOfRangeException when Has(error, "travel limits", "target exceeds") => TilingText.T("TargetOutsideTravel"),
                TimeoutException => TilingText.T("MotionTimeout"),
                UnauthorizedAccessException => TilingText.T("AuthFailed"),
                IOException => TilingText.T("FeedbackError"),
                ArgumentException when !StartsWithChinese(error.Message) => TilingText.T("InvalidSettings"),
                InvalidOperationException when Has(error, "XY ", "CC3D ", "controller", "external") => TilingText.T("MotionNotReady"),
                _ => TELVIBEX.Resources.Localization.OperatorErrorText.Format(error)
            };
        }

        /// <summary>
        /// Same order as ForTiling, but with XYControlText keys and no workpiece-bounds, input-wait
        /// or InvalidOperationException cases.
        /// </summary>
        internal static string ForAxis(Exception error)
        {
            TELVIBEX.Resources.Localization.OperatorErrorText.RecordDiagnostic(error.ToString());
            if (CC3DXYControllerFault.FromException(error).HasValue)
                return TELVIBEX.Resources.Localization.OperatorErrorText.Format(error);
            string limit = LimitDetail(error);
            if (limit is not null) return limit;
            if (IsConnectionLost(error)) return TELVIBEX.Resources.Localization.XYControlText.T("ConnectionLost");
            return error switch
            {
                CC3DUsbTransferTimeoutException => TELVIBEX.Resources.Localization.OperatorErrorText.Format(error),
                CC3DXYInPositionTimeoutException xy => TELVIBEX.Resources.Localization.XYControlText.F(
                    "ExternalArrivalTimeout",
                    TELVIBEX.Resources.Localization.XYControlText.T(xy.XInPosition ? "Arrived" : "NotArrived"),
                    TELVIBEX.Resources.Localization.XYControlText.T(xy.YInPosition ? "Arrived" : "NotArrived")),
                ArgumentOutOfRangeException when Has(error, "travel limits", "target exceeds") => TELVIBEX.Resources.Localization.XYControlText.T("TargetOutsideTravel"),
                TimeoutException => TELVIBEX.Resources.Localization.XYControlText.T("MotionTimeout"),
                UnauthorizedAccessException => TELVIBEX.Resources.Localization.XYControlText.T("AuthFailed"),
                IOException => TELVIBEX.Resources.Localization.XYControlText.T("FeedbackError"),
                ArgumentException when !StartsWithChinese(error.Message) => TELVIBEX.Resources.Localization.XYControlText.T("InvalidSettings"),
                _ => TELVIBEX.Resources.Localization.OperatorErrorText.Format(error)
            };
        }

        private static string LimitDetail(Exception error)
        {
            // Requires an axis of X, Y, Z or R and three finite double values. For example, Y with
            // 310, 0 and 300 formats those numbers into the message. Anything else returns null so
            // the caller continues.
            if (error.Data["XY.Limit.Axis"] is string axis
                && axis is "X" or "Y" or "Z" or "R"
                && error.Data["XY.Limit.Target"] is double target
                && error.Data["XY.Limit.Minimum"] is double minimum
                && error.Data["XY.Limit.Maximum"] is double maximum
                && double.IsFinite(target) && double.IsFinite(minimum) && double.IsFinite(maximum))
            {
                return TilingText.F("GuideAxisTargetOutside", axis, target, minimum, maximum);
            }
            return null;
        }

        private static bool Has(Exception error, params string[] values)
        {
            // Case-insensitive substring test that succeeds if any value occurs; a null message
            // counts as empty.
            string message = error.Message ?? string.Empty;
            foreach (string value in values)
                if (message.Contains(value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool StartsWithChinese(string message)
        {
            // True when the message contains any character in the range U+3400 to U+9FFF anywhere
            // in the text.
            return !string.IsNullOrWhiteSpace(message)
                && message.Any(character => character >= '\u3400' && character <= '\u9FFF');
        }

        private static string StripParameter(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return TilingText.T("OperationFailed");
            // Keeps the text before the " (Parameter '" suffix of ArgumentException messages, so
            // "Value bad (Parameter 'x')" becomes "Value bad". A blank message gives the localized
            // OperationFailed text.
            int marker = message.IndexOf(" (Parameter '", StringComparison.Ordinal);
            return (marker >= 0 ? message.Substring(0, marker) : message).Trim();
        }
    }
}
