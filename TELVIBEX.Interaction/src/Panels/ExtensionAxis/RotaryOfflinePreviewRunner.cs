/*
 * Runs and stops an animated offline preview of a rotary plan in a preview window, driven entirely
 * by callbacks that the caller supplies in a request object. When a preview is running, Toggle
 * stops it. When idle, Toggle validates, builds a plan, opens the preview sized from the work
 * diameter and length, marks the caller as playing and starts playback. The playback completion
 * callback clears the playing flag and reports completion. Every callback is optional and
 * null-checked, so a caller sets only the hooks it needs, and start-up failures stop any playback
 * that began and are reported through status and the desktop log.
 */
using System;
using System.Linq;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Resources;
using Localization = TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// Carries the caller's hooks for one run; the runner keeps no state of its own, so the playing
    /// flag lives behind IsPlaying and SetPlaying in the caller.
    /// </summary>
    internal sealed class RotaryOfflinePreviewRequest
    {
        public RotaryWrapPreviewWindowHost Preview { get; set; }
        public Func<bool> IsPlaying { get; set; }
        public Action<bool> SetPlaying { get; set; }
        public Action<string> SetStatus { get; set; }
        public Func<bool> Validate { get; set; }
        public Action BeforeBuild { get; set; }
        public Func<RotaryOfflinePreviewPlan> BuildPlan { get; set; }
        public Action BeforeOpenPreview { get; set; }
        public Func<double> WorkDiameter { get; set; }
        public Func<double> WorkLength { get; set; }
        /// <summary>
        /// Unit word put into the running status; a null or blank value falls back to the localized
        /// segment unit.
        /// </summary>
        public string CountUnit { get; set; }
        /// <summary>
        /// Optional override for the empty-plan status; when it is absent or returns null, the
        /// localized nothing-to-preview text is shown.
        /// </summary>
        public Func<string> EmptyStatus { get; set; }
        public Func<Exception, string> ErrorStatus { get; set; }
        public string LogTag { get; set; }
    }

    internal static class RotaryOfflinePreviewRunner
    {
        public static void Toggle(RotaryOfflinePreviewRequest request)
        {
            if (request == null)
                return;

            // A running preview turns this call into a stop request, which resets the pose and
            // shows the stopped status.
            if (request.IsPlaying?.Invoke() == true)
            {
                Stop(request.Preview, true, request.SetPlaying, request.SetStatus, true, true);
                return;
            }

            try
            {
                // A missing Validate counts as passing; a false result aborts before anything is
                // logged or built.
                if (request.Validate != null && !request.Validate())
                    return;

                RotaryAxisDesktopLog.Log("[OfflinePreview] Click preview: tag=" + request.LogTag);
                request.BeforeBuild?.Invoke();

                RotaryOfflinePreviewPlan plan = request.BuildPlan?.Invoke();
                // A null plan, null Steps or zero steps all end here with a status, and the
                // playing flag is left untouched.
                if (plan?.Steps == null || plan.Steps.Count == 0)
                {
                    RotaryAxisDesktopLog.Log("[OfflinePreview] Empty plan.");
                    request.SetStatus?.Invoke(request.EmptyStatus?.Invoke() ?? Localization.Tr.T("Rotary_StatusNothingToPreview"));
                    return;
                }

                LogPlanSummary(plan);
                request.BeforeOpenPreview?.Invoke();
                // A missing size callback opens the preview with 0.0 for that dimension.
                request.Preview?.OpenAndRefresh(request.WorkDiameter?.Invoke() ?? 0.0, request.WorkLength?.Invoke() ?? 0.0);
                // Playing is set before playback starts, so a second click during playback is
                // routed to Stop.
                request.SetPlaying?.Invoke(true);
                request.SetStatus?.Invoke(FormatRunningStatus(plan, request.CountUnit));
                request.Preview?.PlayOfflinePreview(plan, delegate
                {
                    request.SetPlaying?.Invoke(false);
                    request.SetStatus?.Invoke(Localization.Tr.T("RotaryOfflinePreview_Completed"));
                });
            }
            catch (Exception ex)
            {
                try
                {
                    // Stops only if the caller already reports playing; it resets the pose but
                    // skips the stopped status, because the error status is set just below.
                    Stop(request.Preview, request.IsPlaying?.Invoke() == true, request.SetPlaying, request.SetStatus, true, false);
                }
                catch(System.Exception ex2)
                {
                    TELVIBEX.Resources.Localization.OperatorErrorText.Format(ex2, null);
                }

                string displayMessage = Localization.OperatorErrorText.Format(ex, null);
                // Text from ErrorStatus, when it is not null, replaces the formatted exception
                // message; either one goes through ForDisplay before it is shown.
                request.SetStatus?.Invoke(Localization.OperatorErrorText.ForDisplay(request.ErrorStatus?.Invoke(ex) ?? displayMessage));
                RotaryAxisDesktopLog.Log($"[OfflinePreview] Failed: {ex}");
            }
        }

        /// <summary>
        /// Does nothing unless isPlaying is true. The finally block clears the playing flag even if
        /// StopOfflinePreview throws; in that case the exception propagates and no status is set.
        /// </summary>
        public static void Stop(RotaryWrapPreviewWindowHost preview, bool isPlaying, Action<bool> setPlaying, Action<string> setStatus, bool resetPose, bool updateStatus)
        {
            if (!isPlaying)
                return;

            try
            {
                preview?.StopOfflinePreview(resetPose);
            }
            finally
            {
                setPlaying?.Invoke(false);
            }

            if (updateStatus)
                setStatus?.Invoke(Localization.Tr.T("RotaryOfflinePreview_Stopped"));
        }

        /// <summary>
        /// Example: 12 segments with TotalDurationMilliseconds 83500 give the duration text 01:23,
        /// with fractional seconds dropped, and the count, unit and duration fill the localized
        /// format.
        /// </summary>
        private static string FormatRunningStatus(RotaryOfflinePreviewPlan plan, string countUnit)
        {
            string unit = string.IsNullOrWhiteSpace(countUnit) ? Localization.Tr.T("RotAxis_SegmentUnit") : countUnit;
            return string.Format(
                Localization.Tr.T("RotaryOfflinePreview_RunningFormat"),
                plan.SegmentCount,
                unit,
                TimeSpan.FromMilliseconds(plan.TotalDurationMilliseconds).ToString("mm\\:ss"));
        }

        /// <summary>
        /// Counts steps by kind for the log only; steps of any other kind appear in the total but
        /// in none of the per-kind counts.
        /// </summary>
        private static void LogPlanSummary(RotaryOfflinePreviewPlan plan)
        {
            int markSteps = plan.Steps.Count(s => s.Kind == RotaryOfflinePreviewStepKind.Mark);
            int rotateSteps = plan.Steps.Count(s => s.Kind == RotaryOfflinePreviewStepKind.Rotate);
            int dwellSteps = plan.Steps.Count(s => s.Kind == RotaryOfflinePreviewStepKind.Dwell);
            RotaryAxisDesktopLog.Log(
                $"[OfflinePreview] Plan: segments={plan.SegmentCount}, steps={plan.Steps.Count}, " +
                $"markSteps={markSteps}, rotateSteps={rotateSteps}, dwellSteps={dwellSteps}, " +
                $"endAngle={plan.EndAngleDegrees:F9}, totalMs={plan.TotalDurationMilliseconds:F3}");
        }
    }
}
