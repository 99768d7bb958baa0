/*
 * Builds SDK marking parameters from a pen or a shape's engraving settings, and routes operator
 * messages, hardware port status and the progress dialog for the parameter bar. Mark-timer state
 * (_markExecutionClock, _markTimerSessionId, _markTimerSessionActive, _markTimerConfirmedPaused)
 * is written by pause confirmations that may arrive off the UI thread, so session IDs are read
 * with Volatile and UI updates are marshalled through the Dispatcher. Each pause or resume updates
 * the clock first and then logs a snapshot. In UI pipeline test mode it also schedules a delayed
 * second snapshot, which is dropped if the session or pause state changed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Drawing;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;


namespace TELVIBEX.Window
{
    public partial class MainWindowProcessingParameterBar : UserControl
    {
        /// <summary>从 cfg 补全 SDK 缺省字段（与雕刻/预览时序一致）。</summary>
        private static (double Power, double Speed, double FreqHzNum, TELVIBEXMarkingConfig ExtraConfig)
            ExtractParamsForGroup(Body firstBody, PenConfig? pen)
        {
            // A pen takes priority over the shape's own engraving settings. Its StartDelay and
            // HatchDelay go to the timing helpers unscaled, while the engravable branch below
            // multiplies them by 1000 first.
            if (pen != null)
            {
                var cfg = pen;

                // 计算本次需要预留的微秒数，以便后端提前打开激光
                var (laserOnDelayUs, laserOnLagUs) = MarkJobBuilder.NormalizeLaserOnTimingUs(cfg.StartDelay);

                // 使用统一清洗逻辑，确保下发 SDK 的所有延时值不超限
                var extraConfig = new TELVIBEXMarkingConfig
                {
                    PulseWidthUs = cfg.PulseWidth,
                    LaserOnDelayUs = laserOnDelayUs,
                    LaserOnLagUs = laserOnLagUs,
                    EndWaitUs = MarkJobBuilder.ClampTransmitDelayUs(cfg.HatchDelay),
                    
                    JumpSpeedMmPerS = cfg.JumpSpeed > 0 ? cfg.JumpSpeed : (double?)null,
                    JumpBaseUs = (int?)cfg.JumpDelay,
                    JumpDistanceFactor = cfg.JumpDistanceDelay > 0 ? cfg.JumpDistanceDelay : (double?)null,
                    MinJumpDelayUs = cfg.MinJumpDelay > 0 ? cfg.MinJumpDelay : (double?)null,
                    MaxJumpDelayUs = cfg.MaxJumpDelay > 0 ? cfg.MaxJumpDelay : (double?)null,
                    MaxJumpDistanceMm = cfg.MaxJumpDistance > 0 ? cfg.MaxJumpDistance : (double?)null,
                    
                    PointTimeMs = cfg.PointTime > 0 ? cfg.PointTime : (double?)null,
                    JitterEnabled = cfg.JitterEnabled,
                    JitterDiameterMm = cfg.JitterDiameter > 0 ? cfg.JitterDiameter : (double?)null,
                    JitterSpacingMm = cfg.JitterSpacing > 0 ? cfg.JitterSpacing : (double?)null,
                    
                    // 点阵/图像雕刻参数下发
                    VectorPointMode = cfg.VectorPointMode,
                    PulsesPerDot = cfg.PointPulseCount,
                    MarkStepMm = cfg.MarkStepMm > 0 ? cfg.MarkStepMm : (double?)null
                };

                // A dot-mode image overrides any pen PointTime with its own DotDuration. A
                // non-positive DotDuration clears PointTimeMs to null even when the pen had a
                // positive PointTime.
                if (firstBody?.Shape is ImageGeneratedShape dotShape && dotShape.DotMode)
                {
                    extraConfig.PointTimeMs = dotShape.DotDuration > 0 ? dotShape.DotDuration : (double?)null;
                }

                // Only these two physical laser types switch the power source and allow
                // continuous-wave mode.
                bool isCoPhysical = LaserDeviceState.CurrentType == LaserPhysicalType.XDFB1CO ||
                                    LaserDeviceState.CurrentType == LaserPhysicalType.XDFB2CO;

                // On those types Current wins only when above 1.0: Current 12 with Power 40 gives
                // 12, while Current 0.8 with Power 40 gives 40.
                double mainPower = isCoPhysical
                    ? (cfg.Current > 1.0 ? cfg.Current : cfg.Power)
                    : cfg.Power;

                // 连续波精确设置布尔值
                extraConfig.ContinuousWaveMode = (isCoPhysical && cfg.Cw) ? true : (bool?)null;

                // Frequency is scaled by 1000 for the Hz slot, so 20 becomes 20000.
                return (mainPower, cfg.Speed, cfg.Frequency * 1000.0, extraConfig);
            }

            // 只有不属于基础激光参数的内容，才会回退到图像/文本实体本身的雕刻参数。
            if (firstBody?.Shape is IEngravable eng)
            {
                 var cfg = eng.Engraving;
                // Engraving values are scaled by 1000 before the helper, so a StartDelay of 0.5
                // becomes 500.
                var (laserOnDelayUs, laserOnLagUs) = MarkJobBuilder.NormalizeLaserOnTimingUs(cfg.StartDelay * 1000.0);
                
                // Unlike the pen branch, there is no laser-type power switch here and
                // ContinuousWaveMode is left unset.
                var extraConfig = new TELVIBEXMarkingConfig
                {
                    PulseWidthUs = cfg.PulseWidth,
                    LaserOnDelayUs = laserOnDelayUs,
                    LaserOnLagUs = laserOnLagUs,
                    EndWaitUs = MarkJobBuilder.ClampTransmitDelayUs(cfg.HatchDelay * 1000.0),
                    
                    JumpSpeedMmPerS = cfg.JumpSpeed > 0 ? cfg.JumpSpeed : (double?)null, // XAML 里是 mm/s
                    JumpBaseUs = (int?)(cfg.JumpDelay * 1000.0),     // XAML 页面单位是 ms
                    JumpDistanceFactor = cfg.JumpDistanceDelay > 0 ? cfg.JumpDistanceDelay : (double?)null,
                    MinJumpDelayUs = cfg.MinJumpDelay > 0 ? cfg.MinJumpDelay : (double?)null,
                    MaxJumpDelayUs = cfg.MaxJumpDelay > 0 ? cfg.MaxJumpDelay : (double?)null,
                    MaxJumpDistanceMm = cfg.MaxJumpDistance > 0 ? cfg.MaxJumpDistance : (double?)null,
                    
                    VectorPointMode = cfg.VectorPointMode,
                    PulsesPerDot = cfg.PointPulseCount,
                    MarkStepMm = cfg.MarkStepMm > 0 ? cfg.MarkStepMm : (double?)null,
                    PointTimeMs = cfg.PointTime > 0 ? cfg.PointTime : (double?)null,
                    JitterEnabled = cfg.JitterEnabled,
                    JitterDiameterMm = cfg.JitterDiameter > 0 ? cfg.JitterDiameter : (double?)null,
                    JitterSpacingMm = cfg.JitterSpacing > 0 ? cfg.JitterSpacing : (double?)null
                };
                
                // firstBody is non-null here because the IEngravable pattern above matched. The
                // same DotDuration override as the pen branch applies.
                if (firstBody.Shape is ImageGeneratedShape imgShape && imgShape.DotMode)
                {
                    extraConfig.PointTimeMs = imgShape.DotDuration > 0 ? imgShape.DotDuration : (double?)null;
                }

                // Power and speed pass through unchanged; frequency gets the same ×1000 scaling as
                // in the pen branch.
                return (cfg.Power, cfg.Speed, cfg.Frequency * 1000.0, extraConfig); 
            }
            
            // With no pen and no engravable shape, including a null firstBody, fixed defaults are
            // returned with a null ExtraConfig, so callers must accept a missing config.
            return (50, 2000, 20000, null);
        }


        /// <summary>
        /// Any null, blank, non-numeric or out-of-range text yields 0, so "abc" and "" both give 0
        /// and "12" gives 12.
        /// </summary>
        private static int ParseInt(string text)
        {
            return int.TryParse(text, out var v) ? v : 0;
        }

        /// <summary>
        /// The calibration formatter is tried first on the exception message; only when it returns
        /// null does OperatorErrorText format the whole exception. A null error passes a null
        /// message.
        /// </summary>
        internal static string FormatMarkingFailure(Exception error)
            => string.Format(
                Tr.T("MW_MarkError"),
                SystemParameters.Mm3dCalibrationErrorText.FormatSourceCoordinate(error?.Message)
                ?? OperatorErrorText.Format(error));

        /// <summary>
        /// The message is logged under the rejection tag here and again under the notice tag by
        /// ShowInfo, so a rejection appears twice in the runtime log.
        /// </summary>
        private void RejectMark(string message)
        {
            HardwareRuntimeLog.Write("UI.CC3D.MarkRejected", message);
            ShowInfo(message);
        }

        private void ShowInfo(string message)
        {
            HardwareRuntimeLog.Write("UI.CC3D.ProcessingNotice", message);
            // Notices are published with isError true, so they display in the error colour by
            // RefreshOperationFeedback.
            MarkingOperationFeedback.Publish(OperatorErrorText.ForDisplay(message), isError: true);
        }

        /// <summary>
        /// Static, so it can be called without a bar instance. It differs from ShowInfo only in its
        /// log tag.
        /// </summary>
        private static void ShowPreviewInfo(string message)
        {
            HardwareRuntimeLog.Write("UI.CC3D.PreviewNotice", message);
            MarkingOperationFeedback.Publish(OperatorErrorText.ForDisplay(message), isError: true);
        }

        /// <summary>
        /// Called from any thread, it re-posts itself to the UI thread and skips the post once
        /// Dispatcher shutdown has begun.
        /// </summary>
        private void RefreshOperationFeedback()
        {
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.BeginInvoke(new Action(RefreshOperationFeedback));
                return;
            }

            MarkingFeedbackState? feedback = MarkingOperationFeedback.Current;
            MarkingFeedbackText.Text = feedback == null ? "" : OperatorErrorText.ForDisplay(feedback.Message);
            // Only an explicit IsError of true gives red; a null feedback or false gives slate
            // grey.
            MarkingFeedbackText.Foreground = feedback?.IsError == true
                ? Brushes.Firebrick
                : Brushes.DarkSlateGray;
            // Visibility follows the displayed text, so the border also collapses when ForDisplay
            // yields only whitespace.
            MarkingFeedbackBorder.Visibility = string.IsNullOrWhiteSpace(MarkingFeedbackText.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void OnProcessingStateChanged(bool active, bool paused)
        {
            try
            {
                // The dialog shows paused only while processing is still active, so a stale paused
                // flag after completion does not pause it.
                _progressDialog?.SetPaused(active && paused);
            }
            catch
            {
                // 后台线程的进度事件在对话框关闭瞬间可能跨线程失效。
            }
        }

        /// <summary>
        /// The clock is paused or resumed before the snapshot below, so the logged elapsed time and
        /// flags reflect the new state.
        /// </summary>
        private void OnProcessingPauseStateConfirmed(bool paused)
        {
            // 暂停 = 停表，恢复继续累加。
            _markTimerConfirmedPaused = paused;
            if (paused)
                _markExecutionClock.Pause();
            else
                _markExecutionClock.Resume();

            // When no mark run is active, the ID falls back to the session number, e.g. session 7
            // logs as "mark-timer-7".
            int confirmedSessionId = Volatile.Read(ref _markTimerSessionId);
            string diagnosticId = Volatile.Read(ref _activeMarkRun)?.DiagnosticId
                                  ?? $"mark-timer-{confirmedSessionId}";
            RecordMarkTimerSnapshot(diagnosticId, confirmedSessionId, paused ? "Paused" : "Resumed");
            QueueUiPipelineMarkTimerObservation(diagnosticId, confirmedSessionId, paused);

            // The session-active check runs again inside the posted lambda, so a session that
            // ended before the dispatch does not get its final time overwritten.
            if (!Dispatcher.CheckAccess())
            {
                try
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (_markTimerSessionActive)
                            CurrentMarkTime.Text = FormatElapsed(_markExecutionClock.Elapsed);
                    });
                }
                catch
                {
                    // Dispatcher 在应用退出瞬间可能已经关闭；丢弃该退出时的显示刷新。
                }
            }
            else if (_markTimerSessionActive)
            {
                CurrentMarkTime.Text = FormatElapsed(_markExecutionClock.Elapsed);
            }
        }

        private void RecordMarkTimerSnapshot(string diagnosticId, int sessionId, string eventName)
        {
            // Snapshots are dropped when timing logging is off, no session is active, or the
            // session ID has moved on, which filters events left over from an earlier run.
            if (!MarkPipelineTimingLog.IsEnabled || !_markTimerSessionActive
                || sessionId != Volatile.Read(ref _markTimerSessionId))
            {
                return;
            }

            TimeSpan elapsed = _markExecutionClock.Elapsed;
            // elapsedMs is clamped at zero and truncated to whole milliseconds, so 1234.9 ms logs
            // as 1234.
            MarkPipelineTimingLog.Write(
                diagnosticId,
                eventName,
                "Mark.Timer",
                data: new Dictionary<string, object?>
                {
                    ["sessionId"] = sessionId,
                    ["elapsedMs"] = (long)Math.Max(0, elapsed.TotalMilliseconds),
                    ["formattedElapsed"] = FormatElapsed(elapsed),
                    ["confirmedPaused"] = _markTimerConfirmedPaused,
                    ["clockPaused"] = _markExecutionClock.IsPaused,
                    ["clockRunning"] = _markExecutionClock.IsRunning,
                    ["executionRunning"] = _markExecutionRunning
                });
        }

        /// <summary>
        /// Runs only in UI pipeline test mode with timing logging on. Being async void, it relies
        /// on its own catch to keep failures from reaching the caller.
        /// </summary>
        private async void QueueUiPipelineMarkTimerObservation(string diagnosticId, int sessionId, bool paused)
        {
            if (AppContext.CommandLine?.EnableUiPipelineTest != true || !MarkPipelineTimingLog.IsEnabled)
                return;

            string delayVariable = paused
                ? "TELVIBEX_UI_PIPELINE_PAUSE_OBSERVATION_MS"
                : "TELVIBEX_UI_PIPELINE_RESUME_OBSERVATION_MS";
            // Defaults are 350 ms after pausing and 175 ms after resuming. An environment override
            // is clamped to 50–10000, so 20 becomes 50 and 30000 becomes 10000; unparsable values
            // keep the default.
            int delay = paused ? 350 : 175;
            if (int.TryParse(Environment.GetEnvironmentVariable(delayVariable), out int configuredDelay))
                delay = Math.Clamp(configuredDelay, 50, 10000);

            try
            {
                // ConfigureAwait(false) lets the snapshot be written off the UI thread;
                // RecordMarkTimerSnapshot touches no UI elements.
                await Task.Delay(delay).ConfigureAwait(false);
                // The observation is abandoned if the session ended, a new session started, or the
                // pause state flipped during the wait.
                if (!_markTimerSessionActive ||
                    sessionId != Volatile.Read(ref _markTimerSessionId) ||
                    _markTimerConfirmedPaused != paused)
                {
                    return;
                }

                RecordMarkTimerSnapshot(
                    diagnosticId,
                    sessionId,
                    paused ? "PausedObservation" : "RunningObservation");
            }
            catch
            {
                // UI Pipeline 只观测计时器写入链路；取消、关闭或关闭诊断都不能影响真实雕刻。
            }
        }

        /// <summary>
        /// Re-invokes itself on the UI thread so the notification gets a valid owner window.
        /// </summary>
        private void OnPortStatusChanged(string msg, HardwareEventLevel level)
        {
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(() => OnPortStatusChanged(msg, level));
                return;
            }
            // Error and Fatal set the per-run failure flag; lower levels never clear it.
            if (level == HardwareEventLevel.Error || level == HardwareEventLevel.Fatal)
                _hwFailureNotifiedThisRun = true;

            HardwareNotification.Notify(msg, level, System.Windows.Window.GetWindow(this));
        }

        internal static bool GetLaserSourceReadyForProgress(ILaserHardwareService service)
        {
            // For SOLROVIA hardware an unknown (null) ready input counts as ready. Other services, and
            // a null service, need an explicit true.
            return service is SOLROVIALaserHardwareService solroviaLaserService
                ? solroviaLaserService.ConfiguredLaserReadyInputState != false
                : service?.IsLaserReady == true;
        }

        /// <summary>
        /// Any lingering dialog is replaced first. dismissPreviousWithoutStopping selects
        /// DismissWithoutStopping over Close for it, and failures while doing so are ignored.
        /// </summary>
        private ProcessingProgressDialog ShowProgressDialog(string statusText, Func<bool> isStillRunning, Action stopAction, Func<bool>? getLaserReady = null, bool enableMarkHotkey = false, bool modal = true, bool dismissPreviousWithoutStopping = false, Action? markTransitionStopAction = null, string? diagnosticOperationId = null, Action? pauseAction = null, Action? resumeAction = null, Func<bool>? isReconnectWaiting = null, Func<bool>? canReconnectResume = null, Action? reconnectResumeAction = null, Func<string>? reconnectStatus = null, bool logMarkingWindow = false, IReadOnlyList<string>? engravingObjects = null, Func<string>? engravingTime = null, Action? escapeStopAction = null)
        {
            // 关闭上一次（若残留）
            try
            {
                if (dismissPreviousWithoutStopping)
                    _progressDialog?.DismissWithoutStopping();
                else
                    _progressDialog?.Close();
            }
            catch { }

            var owner = System.Windows.Window.GetWindow(this);
            var dlg = new ProcessingProgressDialog(owner, statusText, isStillRunning, stopAction, getLaserReady, markTransitionStopAction, diagnosticOperationId, pauseAction, resumeAction, isReconnectWaiting, canReconnectResume, reconnectResumeAction, reconnectStatus, logMarkingWindow) { EscapeStopAction = escapeStopAction };
            dlg.EnableMarkHotkey = enableMarkHotkey;
            if (engravingObjects?.Count > 0) dlg.SetEngravingInformation(engravingObjects, engravingTime);
            _progressDialog = dlg;
            // The field is cleared only while it still refers to this dialog, so closing an older,
            // replaced dialog cannot null out a newer one.
            dlg.Closed += (_, _) => { if (ReferenceEquals(_progressDialog, dlg)) _progressDialog = null; };

            // ShowDialog blocks until the dialog closes, so a modal call returns an already-closed
            // dialog; Show returns at once.
            if (modal)
                dlg.ShowDialog();
            else
                dlg.Show();
            return dlg;
        }

        private static readonly TimeSpan F2PreparationQuietPeriod = TimeSpan.FromMilliseconds(600);

        /// <summary>
        /// The two flags are nullable, so each can be true, false or absent, while the totals,
        /// parts and time are preformatted strings.
        /// </summary>
        private sealed record BatchDisplay(bool? Continuous, bool? Selected, string Total, string Parts, string Time);
    }
}
