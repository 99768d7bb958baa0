/*
 * Shows a floating progress card for a relief marking job inside the overlay panel of the active
 * 2D viewport, fed from worker threads through public methods that move their work onto the UI
 * dispatcher. The plan and total calls configure a ReliefProgressEstimator. ReportLayerWork
 * buffers in-layer progress under a lock, ReportLayer claims that buffer and completes a layer on
 * the UI thread, and a 500 ms timer applies the buffer, redraws the bar and smooths the ETA. Show
 * starts the clock and attaches the card, and BeginMarking starts the rate sample. MarkFinished
 * freezes the final state and, after a delay, CloseCore detaches every handler and raises Closed;
 * Escape in a tracked window requests cancellation once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed class ReliefMarkingWindow : Border
    {
        // Blue accent for neutral progress; green/red for final status. Kept as
        // module statics so the progress bar and text share one palette.
        static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(45, 114, 184));   // 2D 蓝
        static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(32, 138, 85));  // 2D 绿
        static readonly Brush ErrorBrush   = new SolidColorBrush(Color.FromRgb(194, 66, 58)); // 2D 红

        readonly TextBlock _stateText;
        readonly TextBlock _progressText;
        readonly TextBlock _etaText;
        readonly ProgressBar _bar;
        readonly Action _onCancel;
        /// <summary>
        /// Measures seconds since the first Show; every elapsed value passed to the estimator and
        /// the ETA comes from it, and MarkFinished stops it so the reported total stays fixed.
        /// </summary>
        readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// Owns the layer and point totals, the completed counts and the rate sample; calls into it
        /// happen on the UI thread, through RunOnUi or the timer tick.
        /// </summary>
        readonly ReliefProgressEstimator _progress = new ReliefProgressEstimator();
        readonly DispatcherTimer _uiTimer;
        /// <summary>
        /// The overlay panel the card is currently a child of, remembered so its SizeChanged
        /// handler can be removed when the card moves or closes.
        /// </summary>
        Panel _overlayHost;
        /// <summary>
        /// Every window whose PreviewKeyDown is subscribed, so each window is hooked at most once
        /// and all of them can be unhooked on close.
        /// </summary>
        readonly HashSet<Window> _keyWindows = new HashSet<Window>();
        DispatcherTimer _attachRetryTimer;
        DispatcherTimer _dismissTimer;
        /// <summary>
        /// Volatile because ReportLayerWork, ReportLayer and RunOnUi read it on caller threads
        /// before dispatching; only CloseCore sets it.
        /// </summary>
        volatile bool _closed;
        /// <summary>
        /// Blocks further progress updates after MarkFinished while the card stays visible until
        /// dismissal; _markingStarted makes BeginMarking take effect once and stops slicing labels
        /// from appearing afterwards.
        /// </summary>
        bool _finished;
        bool _markingStarted;
        /// <summary>
        /// Smoothed absolute finish time in clock seconds rather than a remaining duration, so time
        /// passing between ticks does not itself disturb the smoothing.
        /// </summary>
        double? _smoothedFinishElapsed;
        readonly object _pendingProgressSync = new object();
        /// <summary>
        /// These four fields form the cross-thread buffer guarded by _pendingProgressSync: the
        /// latest in-layer fraction, its point count and confirmation flag, plus the number of
        /// layer completions dispatched to the UI thread but not yet applied.
        /// </summary>
        double _pendingLayerFraction;
        long _pendingLayerPoints;
        bool _pendingLayerBoardConfirmed;
        int _pendingLayerCompletions;
        /// <summary>
        /// Clock time of the last periodic reattach attempt, used to limit TickUi to one viewport
        /// lookup per second.
        /// </summary>
        double _lastViewportAttachCheckSeconds;
        /// <summary>
        /// Set on the first Escape so the cancel callback runs only once per card.
        /// </summary>
        bool _cancelRequested;

        public bool LiveViewEnabled => true;

        /// <summary>
        /// Raised from CloseCore on the UI thread after the card has been removed from its overlay.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Builds the card layout and the 500 ms UI timer; nothing is attached to a viewport and
        /// the clock does not run until Show is called.
        /// </summary>
        public ReliefMarkingWindow(string caption, string paramsText, double layerHeightMm, Action onCancel)
        {
            _onCancel = onCancel;

            // Non-modal floating card, anchored at the top center of the active
            // 2D viewport. It intentionally does not cover or disable the left
            // workflow panels.
            MinWidth = 260;
            MaxWidth = 358;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Top;
            Margin = new Thickness(16, 18, 16, 0);
            Padding = new Thickness(14, 12, 14, 12);
            CornerRadius = new CornerRadius(7);
            // Subtle drop shadow + hairline border on a near-white card so the
            // floating overlay reads as a separate layer against 2D artwork.
            Background = new SolidColorBrush(Color.FromArgb(242, 250, 252, 254));
            BorderBrush = new SolidColorBrush(Color.FromArgb(216, 185, 198, 211));
            BorderThickness = new Thickness(1);
            IsHitTestVisible = false;   // never eat pointer events from the 2D scene
            SnapsToDevicePixels = true;
            Effect = new DropShadowEffect
            {
                BlurRadius = 12,
                ShadowDepth = 2,
                Direction = 270,
                Opacity = 0.20,
                Color = Color.FromRgb(49, 67, 85)
            };
            Panel.SetZIndex(this, 10000);     // sit above the 2D viewport overlay area

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // top: indicator + %
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // bar
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // eta text

            var topRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // The star column lets the state label take the remaining width, while the percent
            // text on the right sizes to its content.
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _stateText = new TextBlock
            {
                Text = Tr.T("ReliefProgress_PreparingMark"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(45, 58, 71)),
                VerticalAlignment = VerticalAlignment.Center
            };
            _progressText = new TextBlock
            {
                Text = Tr.T("ReliefProgress_Preparing"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = AccentBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_progressText, 1);
            topRow.Children.Add(_stateText);
            topRow.Children.Add(_progressText);
            Grid.SetRow(topRow, 0);
            grid.Children.Add(topRow);

            // The 0 to 100 range matches ProgressPercent directly, so UpdateProgressVisual assigns
            // the percent without scaling.
            _bar = new ProgressBar
            {
                Height = 10,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Foreground = AccentBrush,
                Background = new SolidColorBrush(Color.FromRgb(223, 230, 237)),
                BorderThickness = new Thickness(0),
                IsIndeterminate = false
            };
            Grid.SetRow(_bar, 1);
            grid.Children.Add(_bar);

            _etaText = new TextBlock
            {
                Text = Tr.T("ReliefProgress_EtaSampling"),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(91, 104, 117)),
                Margin = new Thickness(0, 8, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = Tr.T("ReliefProgress_EtaTip")
            };
            Grid.SetRow(_etaText, 2);
            grid.Children.Add(_etaText);

            Child = grid;

            // Background priority keeps periodic refreshes behind input and layout work; only Show
            // starts this timer.
            _uiTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _uiTimer.Tick += OnUiTimer;
        }

        // ---- public api (all cross-thread safe) ----

        public void Show()
        {
            RunOnUi(() =>
            {
                if (_closed) return;
                // The clock starts only if it is not already running, so a repeated Show does not
                // reset elapsed time.
                if (!_clock.IsRunning) _clock.Start();
                _uiTimer.Start();
                // If no viewport overlay exists yet, retry every 150 ms at Loaded priority and
                // give up after 30 attempts (about 4.5 seconds); any earlier retry timer is
                // stopped first so only one runs.
                if (!TryAttachToActiveViewport())
                {
                    int attempts = 0;
                    _attachRetryTimer?.Stop();
                    _attachRetryTimer = new DispatcherTimer(DispatcherPriority.Loaded)
                    {
                        Interval = TimeSpan.FromMilliseconds(150)
                    };
                    _attachRetryTimer.Tick += (sender, _) =>
                    {
                        if (_closed || TryAttachToActiveViewport() || ++attempts >= 30)
                        {
                            ((DispatcherTimer)sender).Stop();
                            // The reference check stops an old timer's final tick from clearing a
                            // newer retry timer created by a later Show.
                            if (ReferenceEquals(_attachRetryTimer, sender)) _attachRetryTimer = null;
                        }
                    };
                    _attachRetryTimer.Start();
                }
            });
        }

        /// <summary>
        /// Raises the z-order and asks the enclosing scroll host to bring the card into view;
        /// attaching to a viewport is left to Show and TickUi.
        /// </summary>
        public void Activate()
        {
            RunOnUi(() =>
            {
                if (_closed) return;
                Visibility = Visibility.Visible;
                Panel.SetZIndex(this, 10000);
                BringIntoView();
            });
        }

        // Called once the slice is done and marking really starts. The
        // estimator starts its rate sample at the current clock time so the
        // ETA built on it reflects pure engraving throughput and the slicing
        // delay is not double-counted here.
        public void BeginMarking()
        {
            // Elapsed time is sampled on the caller's thread before dispatch, so queueing delay on
            // the UI thread does not shift the start of the rate sample.
            double startedAt = _clock.Elapsed.TotalSeconds;
            RunOnUi(() =>
            {
                // Only the first call after Show starts the estimator; later calls, and calls
                // after finish or close, do nothing.
                if (_closed || _finished || _markingStarted) return;
                _markingStarted = true;
                _progress.Start(startedAt);
                _stateText.Text = Tr.T("ReliefProgress_Marking");
                UpdateProgressVisual();
                // Until _markingStarted is set, UpdateEta only shows the sampling text, so this is
                // the first call that can produce a numeric estimate.
                UpdateEta(forceCorrection: true);
            });
        }

        /// <summary>
        /// Layer count known at start (densities: auto = first layer of each
        /// slab; fixed N = total / N). Kept as the initial fallback; the
        /// exact plan replaces it via <see cref="SetExactPlan"/>.
        /// </summary>
        public void SetTotals(int totalToMark)
        {
            RunOnUi(() =>
            {
                if (_closed || _finished) return;
                // Only the bar is refreshed, not the ETA; while the estimator reports no layers
                // the card keeps showing the preparing text.
                _progress.SetTotalLayers(totalToMark);
                UpdateProgressVisual();
            });
        }

        /// <summary>
        /// Total job points, known once the full model is compiled. By default the
        /// progress bar still advances by completed-layer count.
        /// </summary>
        public void SetTotalPoints(long totalPoints, bool pointWeightedProgress = false)
        {
            RunOnUi(() =>
            {
                if (_closed || _finished) return;
                _progress.SetTotalPoints(totalPoints, pointWeightedProgress);
                UpdateProgressVisual();
            });
        }

        /// <summary>
        /// Exact compile-time schedule: the layers that really reach the
        /// controller and their point count, plus whether progress/ETA runs
        /// point-weighted.
        /// </summary>
        public void SetExactPlan(int activeLayers, long activePoints,
                                 bool pointWeightedProgress)
        {
            RunOnUi(() =>
            {
                if (_closed || _finished) return;
                // The layer total is always replaced, but the point total is set only when
                // progress is point-weighted; otherwise any point total from SetTotalPoints stays
                // as it was.
                _progress.SetTotalLayers(activeLayers);
                if (pointWeightedProgress)
                    _progress.SetTotalPoints(activePoints, pointWeightedProgress: true,
                                             pointPlanExact: true);
                UpdateProgressVisual();
                // A forced correction moves the smoothed finish time further toward the new
                // estimate (0.82 or 0.68 of the gap) because the plan just changed.
                UpdateEta(forceCorrection: true);
            });
        }

        /// <summary>
        /// Physical delay plan for the job (inter-layer delays, layer count of
        /// the full model and finalization time), handed to the estimator
        /// before marking starts.
        /// </summary>
        public void ConfigurePlan(int interLayerDelayMs, int interLayerDelayTopMs,
                                  int fullModelLayerCount, double finalizationSeconds)
        {
            RunOnUi(() =>
            {
                if (_closed || _finished) return;
                // Only hands the numbers to the estimator; the display changes at the next
                // progress call or timer tick.
                _progress.ConfigurePlannedOverheads(
                    interLayerDelayMs, interLayerDelayTopMs,
                    fullModelLayerCount, finalizationSeconds);
            });
        }

        /// <summary>
        /// Report slicing progress. Only updates the state label while marking
        /// has not begun; visible progress is left unchanged.
        /// </summary>
        public void ReportSlicing(int done, int total)
        {
            RunOnUi(() =>
            {
                if (_closed || _finished) return;
                // Only show the slicing phase if BeginMarking has not started.
                if (_markingStarted) return;
                // done and total are not displayed; only the label switches to the path-generation
                // text.
                _stateText.Text = Tr.T("ReliefProgress_GeneratingPath");
            });
        }

        /// <summary>Non-progress phases (fill/profile, jog home, recovery) show in the state label.</summary>
        public void SetPhase(string text)
        {
            // Blank text is dropped on the calling thread, so nothing is queued for it.
            if (string.IsNullOrWhiteSpace(text)) return;
            RunOnUi(() =>
            {
                if (_closed || _finished) return;
                // Matching is by substring on either language's marker text, with
                // ordinal-ignore-case only for the English forms; any unmatched non-blank text
                // falls back to the marking label instead of being shown verbatim.
                if (text.Contains("层间延时") || text.Contains("inter-layer delay", StringComparison.OrdinalIgnoreCase))
                    _stateText.Text = Tr.T("ReliefProgress_InterLayerCooling");
                else if (text.Contains("回到起始") || text.Contains("return to start", StringComparison.OrdinalIgnoreCase))
                    _stateText.Text = Tr.T("ReliefProgress_ReturningToStart");
                else if (text.StartsWith("Z ", StringComparison.Ordinal))
                    _stateText.Text = Tr.T("ReliefProgress_PositioningZ");
                else
                    _stateText.Text = Tr.T("ReliefProgress_Marking");
            });
        }

        /// <summary>
        /// Buffers an approximate in-layer fraction (0..1) for the current layer.
        /// A board-confirmed fraction replaces an unconfirmed one; otherwise the
        /// buffered fraction only moves forward, so the bar keeps advancing.
        /// </summary>
        public void ReportLayerWork(double fraction, bool boardConfirmed, long currentLayerPoints)
        {
            // Runs on the caller's thread without dispatch; it only writes the buffer that TickUi
            // later applies and ReportLayer claims.
            if (_closed || _finished) return;

            // Taken from shared timer + worker threads. Double/long updates are
            // not guaranteed atomic, so serialize the small buffer.
            lock (_pendingProgressSync)
            {
                // A zero or negative fraction marks the start of a layer: fraction and
                // confirmation are reset and the point count is kept, clamped at zero (a count of
                // -1 becomes 0).
                if (fraction <= 0)
                {
                    _pendingLayerFraction = 0;
                    _pendingLayerPoints = Math.Max(0L, currentLayerPoints);
                    _pendingLayerBoardConfirmed = false;
                    return;
                }

                // A confirmed report always takes over from an unconfirmed one, even when lower.
                // For example, a buffered unconfirmed 0.60 followed by a confirmed 0.45 leaves
                // 0.45, and later confirmed reports can only raise it.
                if (boardConfirmed)
                {
                    // A negative point count means unknown and leaves the buffered count as it is.
                    if (currentLayerPoints >= 0) _pendingLayerPoints = currentLayerPoints;
                    if (!_pendingLayerBoardConfirmed)
                    {
                        _pendingLayerBoardConfirmed = true;
                        _pendingLayerFraction = fraction;
                    }
                    else if (fraction > _pendingLayerFraction)
                        _pendingLayerFraction = fraction;
                }
                else if (fraction > _pendingLayerFraction)
                {
                    // An unconfirmed report that raises the fraction clears the confirmed flag; an
                    // unconfirmed report at or below the buffered value is ignored.
                    if (currentLayerPoints >= 0) _pendingLayerPoints = currentLayerPoints;
                    _pendingLayerFraction = fraction;
                    _pendingLayerBoardConfirmed = false;
                }
            }
        }

        /// <summary>
        /// Count only the final SDK call of a board-task chunk. Per layer, the
        /// resident total advances once from (true layers - 1) to true layer.
        /// </summary>
        public void ReportLayer(int trueLayerNo, int fullTotal, long pointsDone = 0)
        {
            if (_closed || _finished) return;

            // Taken before dispatch, so the layer counts as completed at the caller's moment and
            // not when the UI thread reaches it.
            double completedAt = _clock.Elapsed.TotalSeconds;
            double completedFraction;
            bool completedFractionConfirmed;
            long completedLayerPoints;
            // Copy and claim this progress packet on the laser thread.
            // ReportLayerWork may then update the same shared fields without being
            // erased by a newer snapshot that has not reached the UI thread yet.
            lock (_pendingProgressSync)
            {
                completedFraction = _pendingLayerFraction;
                completedLayerPoints = _pendingLayerPoints;
                completedFractionConfirmed = _pendingLayerBoardConfirmed;
                _pendingLayerFraction = 0;
                _pendingLayerPoints = 0;
                _pendingLayerBoardConfirmed = false;
                // Incrementing this counter inside the same lock makes ApplyPendingLayerProgress
                // skip the buffer until this completion has run on the UI thread.
                _pendingLayerCompletions++;
            }

            RunOnUi(() =>
            {
                try
                {
                    if (_closed || _finished) return;
                    // The claimed fraction is applied before CompleteLayer so the estimator sees
                    // the layer's last in-layer state, then the layer is counted at completedAt.
                    _progress.ReportCurrentLayerProgress(completedFraction,
                        completedFractionConfirmed, completedLayerPoints);
                    // fullTotal fills in only when no layer total was set earlier; it never
                    // overrides SetTotals or SetExactPlan.
                    if (_progress.TotalLayers <= 0 && fullTotal > 0)
                        _progress.SetTotalLayers(fullTotal);

                    _progress.CompleteLayer(completedAt, pointsDone);

                    _stateText.Text = Tr.T("ReliefProgress_Marking");

                    UpdateProgressVisual();
                    UpdateEta(forceCorrection: true);
                }
                finally
                {
                    // Runs in finally so the counter is released on an early return after close or
                    // finish, or if the estimator throws; otherwise ApplyPendingLayerProgress
                    // would stay blocked. Math.Max keeps it from going below zero.
                    lock (_pendingProgressSync)
                        _pendingLayerCompletions = Math.Max(0, _pendingLayerCompletions - 1);
                }
            });
        }

        void OnUiTimer(object _, EventArgs __)
        {
            TickUi();
        }

        void TickUi()
        {
            if (_closed || _finished) return;
            // A reattach attempt at most once per clock second moves the card if the active
            // viewport changed or its overlay was rebuilt; when still attached it only refreshes
            // layout and key hooks.
            if (_clock.Elapsed.TotalSeconds - _lastViewportAttachCheckSeconds >= 1.0)
            {
                _lastViewportAttachCheckSeconds = _clock.Elapsed.TotalSeconds;
                TryAttachToActiveViewport();
            }
            // Buffered in-layer progress must reach the estimator before the bar and ETA read from
            // it.
            ApplyPendingLayerProgress();
            UpdateProgressVisual();
            // Without forced correction the gentler smoothing factors apply, which damps jitter
            // between layer completions.
            UpdateEta(forceCorrection: false);
        }

        void ApplyPendingLayerProgress()
        {
            double fraction;
            long points;
            bool boardConfirmed;
            lock (_pendingProgressSync)
            {
                // A dispatched completion has priority and carries fresher
                // state. Layer-work packets queued while the UI was busy must
                // not roll the verified count/progress back to a preview frame.
                if (_pendingLayerCompletions > 0) return;
                fraction = _pendingLayerFraction;
                points = _pendingLayerPoints;
                boardConfirmed = _pendingLayerBoardConfirmed;
            }
            // The estimator is called outside the lock, so UI work never holds the lock that
            // caller threads need.
            _progress.ReportCurrentLayerProgress(fraction, boardConfirmed, points);
        }

        // Progress/ETA update. No work yet -> "preparing" at 0; once progress
        // exists, the percent only snaps to 100 when finish explicitly switches
        // to success.
        void UpdateProgressVisual()
        {
            if (_progress.TotalLayers <= 0)
            {
                _bar.Value = 0;
                _progressText.Text = Tr.T("ReliefProgress_Preparing");
                return;
            }

            double value = _progress.ProgressPercent;
            // Capped at 99.9 while unfinished (100.0 shows as 99.9%), so only a successful
            // MarkFinished shows 100%.
            if (!_finished && value >= 100.0) value = 99.9;
            _bar.Value = Math.Clamp(value, 0, 100);
            // The 0.# format gives at most one decimal: 42.0 shows as 42% and 42.36 as 42.4%.
            _progressText.Text = $"{value:0.#}%";
        }

        void UpdateEta(bool forceCorrection)
        {
            // Before BeginMarking, or without a layer total, the label shows the sampling text; a
            // null estimate shows the calibrating text.
            if (!_markingStarted || _progress.TotalLayers <= 0)
            {
                _etaText.Text = Tr.T("ReliefProgress_EtaSampling");
                return;
            }

            double elapsedSeconds = _clock.Elapsed.TotalSeconds;
            double? eta = _progress.EstimateRemainingSeconds(elapsedSeconds);
            if (eta is null)
            {
                _etaText.Text = Tr.T("ReliefProgress_EtaCalibrating");
                return;
            }

            // The remaining time is turned into a finish moment on the stopwatch timeline, so
            // smoothing compares finish moments rather than shrinking durations.
            double rawFinishElapsed = elapsedSeconds + eta.Value;
            // Once all layers are counted, the raw finish time is used as is, so earlier estimates
            // do not drag the final countdown.
            if (_progress.CompletedLayers >= _progress.TotalLayers)
            {
                _smoothedFinishElapsed = rawFinishElapsed;
            }
            else if (_smoothedFinishElapsed is not { } smoothed)
            {
                _smoothedFinishElapsed = rawFinishElapsed;
            }
            else
            {
                // Example: smoothed finish 300 s, raw 320 s, eta 200 s. Delta 20 is below max(12,
                // 40) = 40, so it is not large, and on a timer tick alpha 0.42 gives 308.4 s. A
                // later finish is followed faster than an earlier one (0.82/0.42 versus
                // 0.68/0.28).
                double delta = rawFinishElapsed - smoothed;
                bool largeDelta = Math.Abs(delta) >= Math.Max(12.0, eta.Value * 0.20);
                double alpha = delta >= 0
                    ? (forceCorrection || largeDelta ? 0.82 : 0.42)
                    : (forceCorrection || largeDelta ? 0.68 : 0.28);
                _smoothedFinishElapsed = smoothed + delta * alpha;
            }

            // A floor of 0.5 s keeps the shown remaining time positive while layers remain; after
            // the last layer it can reach zero.
            double displayEta = Math.Max(
                _progress.CompletedLayers < _progress.TotalLayers ? 0.5 : 0.0,
                _smoothedFinishElapsed.Value - elapsedSeconds);
            // The finish clock uses wall time: HH:mm:ss with under an hour remaining, HH:mm if it
            // is later today, and a month-day form if it falls on another date.
            var finish = DateTime.Now.AddSeconds(displayEta);
            string finishText = finish.Date == DateTime.Today
                ? finish.ToString(displayEta < 3600 ? "HH:mm:ss" : "HH:mm")
                : finish.ToString("MMM d HH:mm", CultureInfo.CurrentUICulture);
            _etaText.Text = string.Format(
                Tr.T("ReliefProgress_EtaRemaining"), finishText,
                FormatShort(displayEta));
        }

        public void MarkFinished(bool aborted, int lastLayerNo, string note = null)
        {
            // Total time is taken before dispatch, and the clock is stopped inside so the elapsed
            // text stays fixed.
            double totalSeconds = _clock.Elapsed.TotalSeconds;
            RunOnUi(() =>
            {
                if (_closed) return;
                // Set for aborted runs too; afterwards progress, plan and phase calls and Escape
                // are ignored, while CloseSafe still closes the card.
                _finished = true;
                _uiTimer.Stop();
                _clock.Stop();

                if (aborted)
                {
                    // Without a note the run shows as stopped, with any non-blank note as failed;
                    // the note text itself is not displayed.
                    _stateText.Text = Tr.T(string.IsNullOrWhiteSpace(note)
                        ? "ReliefProgress_Stopped" : "ReliefProgress_Failed");
                    _stateText.Foreground = ErrorBrush;
                    _progressText.Foreground = ErrorBrush;
                    _bar.Foreground = ErrorBrush;
                    _etaText.Text = string.Format(
                        Tr.T("ReliefProgress_Elapsed"), FormatClock(totalSeconds));
                }
                else
                {
                    // Only the success path tells the estimator to finish and forces the bar to
                    // 100, the one case that bypasses the 99.9 cap in UpdateProgressVisual.
                    _progress.FinishSuccessfully();
                    _bar.Value = 100;
                    _progressText.Text = "100%";
                    _progressText.Foreground = SuccessBrush;
                    _bar.Foreground = SuccessBrush;
                    _stateText.Text = Tr.T("ReliefProgress_Complete");
                    _stateText.Foreground = SuccessBrush;
                    _etaText.Text = string.Format(
                        Tr.T("ReliefProgress_CompletedAt"),
                        DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentUICulture),
                        FormatClock(totalSeconds));
                }

                // Auto-dismiss: a successful run holds the final 100% long
                // enough to register "done" with the operator. A stopped/failed
                // run lingers longer so the operator can read the reason.
                _dismissTimer?.Stop();
                // Dismissal comes after 7 s for aborted runs and 4 s for successful ones, and it
                // ends in CloseCore on the UI thread.
                _dismissTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromSeconds(aborted ? 7 : 4)
                };
                _dismissTimer.Tick += (_, _) =>
                {
                    // The timer stops itself first, so its tick fires only once.
                    _dismissTimer.Stop();
                    _dismissTimer = null;
                    CloseCore();
                };
                _dismissTimer.Start();
            });
        }

        public void SetZ(double mm)
        {
            // Height is intentionally excluded from the progress card.
        }

        /// <summary>
        /// Callable from any thread; once the card is closed, RunOnUi returns without queueing
        /// anything.
        /// </summary>
        public void CloseSafe() => RunOnUi(CloseCore);

        /// <summary>
        /// Attach the progress card to the overlay panel of the active viewport
        /// as a true overlay child.
        /// </summary>
        bool TryAttachToActiveViewport()
        {
            if (_closed) return false;
            var viewport = FindActiveViewportPanel();
            if (viewport?.OverlayContent is not Panel overlay) return false;
            // Already attached to this overlay: only the width, margin and Escape hooks are
            // refreshed, and the card stays where it is.
            if (ReferenceEquals(_overlayHost, overlay) && overlay.Children.Contains(this))
            {
                UpdateCardWidth(overlay);
                SyncEscapeKeyWindows(ResolveHostWindow(viewport));
                return true;
            }

            // An element can have only one parent panel, so the card leaves its previous panel
            // before joining the new overlay, and the old host's size handler is dropped.
            if (Parent is Panel currentParent) currentParent.Children.Remove(this);
            if (_overlayHost is not null)
                _overlayHost.SizeChanged -= OnOverlayHostSizeChanged;

            overlay.Children.Add(this);
            _overlayHost = overlay;
            overlay.SizeChanged += OnOverlayHostSizeChanged;
            UpdateCardWidth(overlay);
            SyncEscapeKeyWindows(ResolveHostWindow(viewport));
            return true;
        }

        static ViewportPanel FindActiveViewportPanel()
        {
            Application app = Application.Current;
            if (app is null) return null;

            // Collects loaded, visible viewport panels from all loaded, visible application
            // windows by walking their visual trees.
            List<ViewportPanel> panels = app.Windows.OfType<Window>()
                .Where(window => window.IsLoaded && window.IsVisible)
                .SelectMany(FindVisualChildren<ViewportPanel>)
                .Where(panel => panel.IsLoaded && panel.IsVisible)
                .ToList();
            if (panels.Count == 0) return null;

            // Preference order: the panel whose model uses the current context's controller, then
            // the panel holding keyboard focus, then the first one found.
            ViewportController activeController = InteractiveContext.Current?.ViewportController;
            var panel = panels.FirstOrDefault(candidate => ReferenceEquals(candidate.Model?.ViewportController, activeController))
                ?? panels.FirstOrDefault(candidate => candidate.IsKeyboardFocusWithin)
                ?? panels[0];
            return panel;
        }

        /// <summary>
        /// A lazy depth-first walk that yields every descendant of type T (never the root itself);
        /// an error reading part of the tree skips that branch instead of ending the search.
        /// </summary>
        static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            if (root is null) yield break;

            int count;
            try { count = VisualTreeHelper.GetChildrenCount(root); }
            catch { yield break; }

            for (int i = 0; i < count; i++)
            {
                DependencyObject child;
                try { child = VisualTreeHelper.GetChild(root, i); }
                catch { continue; }

                if (child is T typed) yield return typed;
                foreach (T descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Prefers the root window of the element's presentation source, then Window.GetWindow,
        /// then the main window; a null visual goes straight to the main window.
        /// </summary>
        static Window ResolveHostWindow(System.Windows.Media.Visual visual)
        {
            if (visual is null) return Application.Current?.MainWindow;
            try
            {
                var rootWindow = PresentationSource.FromVisual(visual)?.RootVisual as Window;
                if (rootWindow is not null) return rootWindow;
            }
            catch
            {
                // Fall back below when the visual is in a detached visual tree.
            }
            return Window.GetWindow(visual) ?? Application.Current?.MainWindow;
        }

        void SyncEscapeKeyWindows(Window preferredWindow)
        {
            // The desired set is every loaded visible window plus the main window and the
            // preferred host window; the HashSet removes duplicates.
            var desired = new HashSet<Window>();
            Application app = Application.Current;
            if (app is not null)
            {
                foreach (Window window in app.Windows.OfType<Window>())
                    if (window.IsLoaded && window.IsVisible) desired.Add(window);
                if (app.MainWindow is not null) desired.Add(app.MainWindow);
            }
            if (preferredWindow is not null) desired.Add(preferredWindow);

            // Windows no longer wanted are unhooked; ToArray copies first because the set is
            // changed inside the loop.
            foreach (Window oldWindow in _keyWindows.Where(w => !desired.Contains(w)).ToArray())
            {
                oldWindow.PreviewKeyDown -= OnMainWindowPreviewKeyDown;
                _keyWindows.Remove(oldWindow);
            }

            foreach (Window window in desired)
            {
                // Add returns false for a window already tracked, which prevents double
                // subscription when this runs every second.
                if (_keyWindows.Add(window))
                    window.PreviewKeyDown += OnMainWindowPreviewKeyDown;
            }
        }

        /// <summary>
        /// Keeps the width limits and top margin current as the overlay resizes.
        /// </summary>
        void OnOverlayHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is Panel overlayPanel) UpdateCardWidth(overlayPanel);
        }

        /// <summary>
        /// Constrain the card inside the actual 2D overlay host and push it down
        /// when the machine-direction legend overlaps that column or the card
        /// reaches too close to the host's right edge.
        /// </summary>
        void UpdateCardWidth(Panel host)
        {
            // A zero width means the host has not been measured yet; its SizeChanged event calls
            // back here later.
            if (host is null || host.ActualWidth <= 0) return;
            double horizontalPadding = 32;
            // Example: a host 300 wide gives max(180, 268) = 268, so MaxWidth is 268 and MinWidth
            // 260; a host 150 wide still allows 180 for both.
            double justifiedWidth = Math.Max(180, host.ActualWidth - horizontalPadding);
            MaxWidth = Math.Min(358, justifiedWidth);
            MinWidth = Math.Min(260, MaxWidth);

            // Before the first layout ActualWidth is 0, so MaxWidth is used as the width; left and
            // right assume the card is centred in the host.
            double width = ActualWidth > 1 ? Math.Min(ActualWidth, MaxWidth) : MaxWidth;
            double left = Math.Max(0, (host.ActualWidth - width) * 0.5);
            double right = left + width;
            const double defaultTopMargin = 18;
            const double clearance = 12;
            const double legendFallbackTop = 116;
            const double lowerEdgeTop = 178;
            const double bottomMinEdgeGap = 170;
            bool legendOverlap = false;
            double legendBottom = 0;
            try
            {
                // The legend is found by the Tag string of any element in the host's tree, not by
                // its type.
                FrameworkElement legend = FindVisualChildren<FrameworkElement>(host)
                    .FirstOrDefault(element => string.Equals(
                        element.Tag as string, "MachineDirectionLegend", StringComparison.Ordinal));
                if (legend is not null && legend.IsVisible &&
                    legend.ActualWidth > 0 && legend.ActualHeight > 0)
                {
                    // The legend and card are both children of the same overlay
                    // host, so their relative geometry is independent of the
                    // 2D ruler panner's current translate/zoom transform.
                    Point origin = legend.TransformToAncestor(host).Transform(new Point(0, 0));
                    double legendLeft = origin.X;
                    double legendRight = legendLeft + legend.ActualWidth;
                    legendBottom = origin.Y + legend.ActualHeight;
                    // Overlap is checked horizontally only: the card's span is compared with the
                    // legend's span widened by 12 on each side.
                    legendOverlap = left < legendRight + clearance &&
                                    right > legendLeft - clearance;
                }
            }
            catch
            {
                // Geometry is advisory; never let overlay layout break the run.
            }

            // On narrower windows the canonical top clearance is not enough
            // when the card reaches close to the host's right edge.
            bool lowerEdgeOverlap = right > host.ActualWidth - bottomMinEdgeGap;
            // Example: a host 600 wide with a 358 card gives left 121 and right 479, which is more
            // than 600 - 170 = 430, so the card moves down; a host 800 wide gives right 579, under
            // 630, so it does not.
            if (legendOverlap || lowerEdgeOverlap)
            {
                // The new top is the legend bottom plus 12 when a legend was measured and 116
                // otherwise, raised to at least 178 when the right-edge case applies.
                double legendClearance = Math.Max(
                    legendBottom > 0 ? legendBottom + clearance : legendFallbackTop,
                    lowerEdgeOverlap ? lowerEdgeTop : defaultTopMargin);
                Margin = new Thickness(16, legendClearance, 16, 0);
            }
            else
            {
                Margin = new Thickness(16, defaultTopMargin, 16, 0);
            }
        }

        void OnMainWindowPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // A preview handler on the window sees Escape before focused controls do; it is
            // ignored once the card is finished or closed.
            if (_finished || _closed || e.Key != System.Windows.Input.Key.Escape) return;
            // Later Escapes are marked handled but do not call the cancel callback again.
            if (_cancelRequested)
            {
                e.Handled = true;
                return;
            }

            _cancelRequested = true;
            _stateText.Text = Tr.T("ReliefProgress_StoppingSafely");
            // The label changes before the callback, so the stopping text shows even if cancel
            // throws; exceptions from the callback do not leave this handler.
            try { _onCancel?.Invoke(); } catch { }
            e.Handled = true;
        }

        void CloseCore()
        {
            // Repeat calls return at once, including a dismiss tick that fires after CloseSafe.
            if (_closed) return;
            _closed = true;
            _uiTimer.Stop();
            _uiTimer.Tick -= OnUiTimer;
            _attachRetryTimer?.Stop();
            _dismissTimer?.Stop();
            // Every tracked window is unhooked so a closed card stops receiving Escape through
            // window events.
            foreach (Window window in _keyWindows.ToArray())
                window.PreviewKeyDown -= OnMainWindowPreviewKeyDown;
            _keyWindows.Clear();
            if (Parent is Panel parentPanel) parentPanel.Children.Remove(this);
            if (_overlayHost is not null)
                _overlayHost.SizeChanged -= OnOverlayHostSizeChanged;
            _overlayHost = null;
            // Closed is raised last, after the card is detached, and handler exceptions are caught
            // so they do not reach the closing caller.
            try { Closed?.Invoke(this, EventArgs.Empty); } catch { }
        }

        void RunOnUi(Action action)
        {
            // Runs inline on the card's own dispatcher thread, otherwise queues at Background
            // priority without waiting; each queued action checks _closed again itself.
            if (_closed) return;
            try
            {
                var dispatcher = Dispatcher;
                if (dispatcher.CheckAccess()) action();
                else dispatcher.BeginInvoke(DispatcherPriority.Background, action);
            }
            catch { }
        }

        static string FormatClock(double seconds)
        {
            // Negative seconds become 0. Under an hour it shows minutes and seconds (125 s gives
            // 02:05), and 3725 s gives 1:02:05.
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return span.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"mm\:ss");
        }

        static string FormatShort(double seconds)
        {
            // Seconds round up, so 59.2 becomes 60 and takes the minutes branch as 1 minute 0
            // seconds; 3725 s uses the hours format with 1 hour 2 minutes.
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(seconds)));
            if (span.TotalHours >= 1)
                return string.Format(Tr.T("ReliefProgress_DurationHoursMinutes"),
                                     (int)span.TotalHours, span.Minutes);
            if (span.TotalMinutes >= 1)
                return string.Format(Tr.T("ReliefProgress_DurationMinutesSeconds"),
                                     span.Minutes, span.Seconds);
            return string.Format(Tr.T("ReliefProgress_DurationSeconds"), span.Seconds);
        }
    }
}
