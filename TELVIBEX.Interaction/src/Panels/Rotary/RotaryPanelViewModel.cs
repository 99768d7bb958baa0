/*
 * Drives a rotary axis panel. It loads the saved config and position, builds a motion card and
 * controller, and exposes commands for jogging, homing, absolute and P-point moves and zeroing.
 * The motion card writes the axis position through the Position setter, which only marks it dirty.
 * A render-tick handler raises the position notifications at most every 40 ms. A background loop
 * polls external inputs and hardware switches every 100 ms and hands each snapshot to the UI
 * dispatcher, where soft limits are merged in. Config edits and finished moves set save flags that
 * a 500 ms dispatcher timer writes out, and Dispose stops the loop, handler and timer before a
 * final synchronous save.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Interaction.Panels.Rotary;
using TELVIBEX.Presentation;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Rotary;
using TELVIBEX.Resources.Localization;
using TaskDialog = TELVIBEX.Presentation.TaskDialog;

namespace TELVIBEX.Interaction.Panels.Rotary
{
    /// <summary>
    /// _position is read and written through Volatile, and _positionDirty is volatile, so the
    /// setter handed to the motion card host can publish values that the render handler and the
    /// snapshot code see.
    /// </summary>
    public sealed class RotaryPanelViewModel : BaseObject, IDisposable
    {
        /// <summary>
        /// Keys under which the config and the panel state are loaded in the constructor and saved
        /// by both flush methods; changing them means earlier stored values are no longer found.
        /// </summary>
        private const string _RotaryConfigSettingsKey = "RotaryConfig";
        private const string _RotaryPanelStateSettingsKey = "RotaryPanelState";
        private readonly RotaryController _controller;
        private readonly RotaryConfig _config;
        private readonly IMotionCard _motionCard;
        /// <summary>
        /// Physical axis angle in degrees; logical values subtract _config.ProgramOrigin. Restored
        /// from the saved state in the constructor.
        /// </summary>
        private double _position;
        /// <summary>
        /// Set by the Position setter and cleared by _OnRendering when it raises the position
        /// notifications.
        /// </summary>
        private volatile bool _positionDirty;
        /// <summary>
        /// Cached event args reused on every render-tick flush, so no args object is allocated per
        /// notification.
        /// </summary>
        private static readonly PropertyChangedEventArgs _PositionArgs = new PropertyChangedEventArgs(nameof(Position));
        private static readonly PropertyChangedEventArgs _UiPositionArgs = new PropertyChangedEventArgs(nameof(UiPosition));
        /// <summary>
        /// Token source for the I/O poll loop; Dispose cancels and disposes it.
        /// </summary>
        private readonly CancellationTokenSource _ioLoopCts;
        private Task _ioLoopTask;

        /// <summary>
        /// Batches save calls: config/state mutations arm a flag instead of
        /// touching disk synchronously.  Only one save runs at a time; re-entrant
        /// calls are skip-safe.
        /// </summary>
        private readonly DispatcherTimer _saveDebounceTimer;
        /// <summary>
        /// Both flush methods claim it with CompareExchange 0→1 and release it with Exchange to 0;
        /// while it is 1 the timer flush returns at once and the synchronous flush spins.
        /// </summary>
        private int _saveInProgress; // 0 = idle, 1 = running

        /// <summary>
        /// Throttles UI property propagation of the position to roughly 25 Hz (40 ms).
        /// Updates flush lazily on the next CompositionTarget.Rendering tick.
        /// </summary>
        private EventHandler _renderingHandler;
        /// <summary>
        /// Stopwatch timestamp of the last accepted render tick; starting at 0 lets the first tick
        /// pass the interval check.
        /// </summary>
        private long _lastFlushTicks;
        /// <summary>
        /// Ticks per 40 ms; for example, a Stopwatch.Frequency of 10,000,000 gives 400,000 ticks.
        /// </summary>
        private static readonly long _FlushIntervalTicks = Stopwatch.Frequency / 25;

        /// <summary>
        /// Polled once per pass of the background loop; its bindings are replaced as a set by
        /// _RegisterExternalIo.
        /// </summary>
        private readonly ExternalIoWatcher _ioWatcher = new ExternalIoWatcher();

        /// <summary>
        /// Polls DI edges and the hardware switches while the panel is open.
        /// Publishes each snapshot to the UI thread via the application dispatcher.
        /// Stops on <see cref="Dispose"/>.
        /// </summary>
        private async Task _RunIoPollLoop(CancellationToken ct)
        {
            // Captured once. Without a WPF application the loop still polls inputs but never
            // publishes a switch snapshot.
            var dispatcher = (System.Windows.Application.Current as System.Windows.Application)?.Dispatcher;
            var sw = Stopwatch.StartNew();
            // Target time in ms since sw started. Advancing it by a fixed 100 each pass keeps poll
            // and dispatch time from adding up into drift.
            long nextAt = 0;
            // Checks _disposed as well as the token, so either one ends the loop.
            while (!ct.IsCancellationRequested && !_disposed)
            {
                try
                {
                    _ioWatcher.Poll(_motionCard);
                }
                catch
                {
                    // best-effort; ignore poll failures
                }

                // Read hardware snapshot on this thread.  Hop to the UI dispatcher only to publish the snapshot.
                bool home = false, posLim = false, negLim = false, gotSnapshot = false;
                // All three reads must succeed before the snapshot is used; a failure on any of
                // them skips publishing for this pass and leaves the indicators as they were.
                try
                {
                    home = _motionCard.IsHomeSwitchActive();
                    posLim = _motionCard.IsPositiveLimitActive();
                    negLim = _motionCard.IsNegativeLimitActive();
                    gotSnapshot = true;
                }
                catch { /* transient bus failures */ }

                // Skipped once cancellation is requested, so nothing new is posted to the
                // dispatcher after Dispose starts.
                if (gotSnapshot && dispatcher is not null && !ct.IsCancellationRequested)
                {
                    try
                    {
                        // Awaited, so the next poll does not start until the UI thread has applied
                        // this snapshot; Background priority queues it behind input and rendering
                        // work.
                        await dispatcher.InvokeAsync(() =>
                        {
                            _ApplyIoSnapshot(home, posLim, negLim);
                        }, DispatcherPriority.Background, ct);
                    }
                    catch (OperationCanceledException) { break; }
                    catch { /* dispatcher gone */ break; }
                }

                // Drift-free 100 ms cadence.
                nextAt += 100;
                // Example: on the first pass nextAt becomes 100, and if 30 ms have elapsed the
                // delay is 70. If a pass overruns so that 230 ms have elapsed with nextAt at 200,
                // the delay is negative and the next pass starts at once to catch up.
                long delayMs = nextAt - sw.ElapsedMilliseconds;
                // Skipping the delay still goes back through the loop condition, so cancellation
                // is honoured.
                if (delayMs <= 0) continue;
                try { await Task.Delay((int)delayMs, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Runs on the dispatcher. Soft limits are tested in logical degrees (position minus
        /// ProgramOrigin) and then ORed with the hardware switch states read by the loop.
        /// </summary>
        private void _ApplyIoSnapshot(bool homeHw, bool posLimHw, bool negLimHw)
        {
            // Dispatcher-side: evaluate soft limits using latest position and merge.
            if (_disposed) return;
            double currentUiPos = Volatile.Read(ref _position) - _config.ProgramOrigin;
            bool posLimit = false;
            bool negLimit = false;
            if (_config.UseSoftLimits)
            {
                double minLimit = _config.NegativeLimit;
                double maxLimit = _config.PositiveLimit;
                // Swapping accepts limits entered in reverse, so NegativeLimit 90 with
                // PositiveLimit -90 is treated as the range -90..90.
                if (minLimit > maxLimit) { var t = maxLimit; maxLimit = minLimit; minLimit = t; }
                // The 0.001 tolerance flags a limit just before it is reached; for example, with
                // origin 10, limits -90..90 and position 99.9995, the logical value is 89.9995,
                // which is at least 89.999, so the positive limit is set.
                negLimit = currentUiPos <= minLimit + 0.001;
                posLimit = currentUiPos >= maxLimit - 0.001;
            }
            // These setters raise PropertyChanged even when the value is unchanged, so every
            // applied snapshot, about every 100 ms, notifies all three indicators.
            IsHome = homeHw;
            IsPositiveLimit = posLimit || posLimHw;
            IsNegativeLimit = negLimit || negLimHw;
        }

        /// <summary>
        /// Clearing first means a change of input index in the config drops the old bindings. Home
        /// is registered with repeatWhilePressed false and the two jogs with true. All of them run
        /// through the commands, so IsBusy and jog acceleration apply to them.
        /// </summary>
        private void _RegisterExternalIo()
        {
            _ioWatcher.Clear();
            _ioWatcher.Register(_config.ExternalHome,  () => HomeCommand.Execute(null),          repeatWhilePressed: false);
            _ioWatcher.Register(_config.ExternalJogPos, () => MovePositiveCommand.Execute(null), repeatWhilePressed: true);
            _ioWatcher.Register(_config.ExternalJogNeg, () => MoveNegativeCommand.Execute(null), repeatWhilePressed: true);
        }

        /// <summary>
        /// Changes below 1e-9 degrees are ignored so they do not mark the position dirty; this
        /// setter raises no notification, which _OnRendering sends later.
        /// </summary>
        public double Position
        {
            get => Volatile.Read(ref _position);
            set
            {
                if (Math.Abs(Volatile.Read(ref _position) - value) > 1e-9)
                {
                    Volatile.Write(ref _position, value);
                    _positionDirty = true;
                }
            }
        }

        /// <summary>
        /// The value is relative to ProgramOrigin and converted through the config when Unit is Mm;
        /// for example, position 100 with origin 10 shows 90 in degree mode.
        /// </summary>
        public double UiPosition
        {
            get
            {
                double positionRelative = Volatile.Read(ref _position) - _config.ProgramOrigin;
                return _config.Unit == RotaryUnit.Mm ? _config.DegreesToMm(positionRelative) : positionRelative;
            }
        }

        public string UnitLabel => _config.Unit == RotaryUnit.Mm ? "mm" : "°";

        /// <summary>
        /// Both range properties recompute from the config on every read; _Config_PropertyChanged
        /// raises them when Speed, MinSpeed or MaxSpeed change.
        /// </summary>
        public double MinSpeedPercent => _GetSpeedPercentRange().MinPercent;

        public double MaxSpeedPercent => _GetSpeedPercentRange().MaxPercent;

        /// <summary>
        /// Out-of-range values are clamped before they are stored, so setting 150 when
        /// MaxSpeedPercent is 120 stores 120 and notifies with that value.
        /// </summary>
        public double SpeedPercent
        {
            get => _config.SpeedPercent;
            set
            {
                double clamped = _ClampSpeedPercent(value);
                if (_config.SpeedPercent != clamped)
                {
                    _config.SpeedPercent = clamped;
                    RaisePropertyChanged(nameof(SpeedPercent));
                }
            }
        }

        /// <summary>
        /// Not range-checked here; MoveRelative uses it as the jog angle in degrees, negated for
        /// the negative jog.
        /// </summary>
        public double JogStep
        {
            get => _config.JogStep;
            set { if (_config.JogStep != value) { _config.JogStep = value; RaisePropertyChanged(nameof(JogStep)); } }
        }

        /// <summary>
        /// Backing fields that _UpdateStatusIndicators writes directly without raising
        /// notifications; its callers raise them afterwards.
        /// </summary>
        private bool _isPositiveLimit;
        private bool _isHome;
        private bool _isNegativeLimit;
        private bool _isTargetReached;

        public bool IsPositiveLimit
        {
            get => _isPositiveLimit;
            set { _isPositiveLimit = value; RaisePropertyChanged(nameof(IsPositiveLimit)); }
        }

        public bool IsHome
        {
            get => _isHome;
            set { _isHome = value; RaisePropertyChanged(nameof(IsHome)); }
        }

        public bool IsNegativeLimit
        {
            get => _isNegativeLimit;
            set { _isNegativeLimit = value; RaisePropertyChanged(nameof(IsNegativeLimit)); }
        }

        /// <summary>
        /// Initialised to true in the constructor.
        /// </summary>
        public bool IsTargetReached
        {
            get => _isTargetReached;
            set { _isTargetReached = value; RaisePropertyChanged(nameof(IsTargetReached)); }
        }

        /// <summary>
        /// GoToPPointCommand maps values 0–9 to P0–P9; any other value makes the command return
        /// without moving.
        /// </summary>
        private int _selectedPPointIndex;

        public int SelectedPPointIndex
        {
            get => _selectedPPointIndex;
            set
            {
                if (_selectedPPointIndex != value)
                {
                    _selectedPPointIndex = value;
                    RaisePropertyChanged(nameof(SelectedPPointIndex));
                }
            }
        }

        /// <summary>
        /// Built once in the constructor; MovePositive, MoveNegative and Home are also invoked by
        /// the external inputs.
        /// </summary>
        public ICommand MovePositiveCommand { get; }
        public ICommand MoveNegativeCommand { get; }
        public ICommand HomeCommand { get; }
        public ICommand GoToOriginCommand { get; }
        public ICommand MoveToCommand { get; }
        public ICommand GoToPPointCommand { get; }
        public ICommand IncreaseSpeedCommand { get; }
        public ICommand DecreaseSpeedCommand { get; }
        public ICommand SettingsCommand { get; }
        public ICommand StopCommand { get; }

        public RotaryPanelViewModel()
        {
            // Created before the poll loop is started with its token further down.
            _ioLoopCts = new CancellationTokenSource();

            _isTargetReached = true;
            // Falls back to defaults when nothing is stored. Subscribing before
            // _EnsureSpeedPercentInRange means a clamp on load raises the handler and already
            // marks the config for saving.
            _config = CoreContext.Current.LoadLocalSettings<RotaryConfig>(_RotaryConfigSettingsKey) ?? new RotaryConfig();
            _config.PropertyChanged += _Config_PropertyChanged;
            _EnsureSpeedPercentInRange();

            RotaryPanelState state = CoreContext.Current.LoadLocalSettings<RotaryPanelState>(_RotaryPanelStateSettingsKey);
            if (state != null)
            {
                // Only the angle is restored; the stored home flag is not read back, and the
                // indicators come from the first applied poll snapshot.
                _position = state.PositionDegrees;
            }

            // The motion card reads and writes the axis position through these delegates, so its
            // updates go through the Position setter and its dirty flag.
            _motionCard = MotionCardHost.GetRotaryMotionCard(_config, () => Position, p => Position = p);
            _controller = new RotaryController(_config, _motionCard);

            // JogStep is read when the command runs, not when the command is built.
            MovePositiveCommand = new RelayCommand(async () => await MoveRelative(JogStep));
            MoveNegativeCommand = new RelayCommand(async () => await MoveRelative(-JogStep));
            HomeCommand = new RelayCommand(async () => await Home());
            GoToOriginCommand = new RelayCommand(async () => await SetCurrentAsZero());
            // Not gated by IsBusy, unlike the move, home and zero paths.
            StopCommand = new RelayCommand(() =>
            {
                _controller.Cancel();
            });
            MoveToCommand = new RelayCommand(async () =>
            {
                // The dialog starts from the displayed value, so its input is in the current unit
                // and is converted to degrees below.
                var dialog = new RotaryMoveToDialog(UiPosition);
                dialog.Unit = _config.Unit;
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                if (dialog.ShowDialog() == true)
                {
                    double rawUiTarget = dialog.TargetValue;
                    // In degree mode an absolute 45 targets logical 45, i.e. physical
                    // ProgramOrigin + 45. A relative 45 goes through MoveRelative, so jog
                    // inversion, acceleration and the jog-count logic also apply to it.
                    double degrees = _config.Unit == RotaryUnit.Mm ? _config.MmToDegrees(rawUiTarget) : rawUiTarget;
                    if (!dialog.IsAbsolute)
                    {
                        await MoveRelative(degrees);
                    }
                    else
                    {
                        await MoveAbsoluteLogical(degrees);
                    }
                }
            });

            GoToPPointCommand = new RelayCommand(async () =>
            {
                // The default branch returns before any move, so an index outside 0–9 never sends
                // a target of 0.
                double targetLogical = 0;
                switch (_selectedPPointIndex)
                {
                    case 0: targetLogical = _config.P0; break;
                    case 1: targetLogical = _config.P1; break;
                    case 2: targetLogical = _config.P2; break;
                    case 3: targetLogical = _config.P3; break;
                    case 4: targetLogical = _config.P4; break;
                    case 5: targetLogical = _config.P5; break;
                    case 6: targetLogical = _config.P6; break;
                    case 7: targetLogical = _config.P7; break;
                    case 8: targetLogical = _config.P8; break;
                    case 9: targetLogical = _config.P9; break;
                    default: return;
                }
                await MoveAbsoluteLogical(targetLogical);
            });

            // Each press changes SpeedPercent by one percentage point through its clamping setter.
            IncreaseSpeedCommand = new RelayCommand(_IncreaseSpeed);
            DecreaseSpeedCommand = new RelayCommand(_DecreaseSpeed);

            // The dialog is handed the live config object, so its edits raise
            // _Config_PropertyChanged; validation warnings appear only after it closes.
            SettingsCommand = new RelayCommand(() =>
            {
                var dialog = new RotarySettingsDialog(_config);
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                dialog.ShowDialog();
                _WarnIfConfigInvalid();
            });

            // External I/O registrations.
            _RegisterExternalIo();

            // Throttle Position/UiPosition UI push to ~25 Hz on the render tick.
            _renderingHandler = _OnRendering;
            // CompositionTarget.Rendering is a static event that holds this handler, so Dispose
            // must remove it or the instance stays reachable and keeps ticking.
            System.Windows.Media.CompositionTarget.Rendering += _renderingHandler;

            // Start DI poll loop (off UI thread).  Loop marshals each snapshot back through
            // Application.Current.Dispatcher.
            _ioLoopTask = Task.Run(() => _RunIoPollLoop(_ioLoopCts.Token));

            // Save timer: every 500 ms pending config / state changes are written
            // in one batch instead of one disk write per mutation.
            _saveDebounceTimer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(500),
                DispatcherPriority.ApplicationIdle,
                (_, _) => _FlushPendingSaves(),
                System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher);
            // ApplicationIdle priority lets the flush run only when the dispatcher has no
            // higher-priority work.
            _saveDebounceTimer.Start();
        }

        /// <summary>
        /// The interval check comes before the dirty check. At 60 fps, with frames about 16.7 ms
        /// apart, roughly every third frame passes the 40 ms check.
        /// </summary>
        private void _OnRendering(object sender, EventArgs e)
        {
            if (_disposed) return;
            long now = Stopwatch.GetTimestamp();
            if (now - _lastFlushTicks < _FlushIntervalTicks) return;
            _lastFlushTicks = now;
            // _lastFlushTicks advances even when nothing is dirty, so a change that arrives just
            // after an idle tick can wait up to 40 ms.
            if (!_positionDirty) return;
            // Cleared before raising, so a write from another thread during the notifications
            // marks the position dirty again and is picked up on a later tick.
            _positionDirty = false;
            RaisePropertyChanged(_PositionArgs);
            RaisePropertyChanged(_UiPositionArgs);
        }

        /// <summary>
        /// Goes through the SpeedPercent setter, so repeated steps stop at the range bounds.
        /// </summary>
        private void _IncreaseSpeed()
        {
            SpeedPercent += 1d;
        }

        private void _DecreaseSpeed()
        {
            SpeedPercent -= 1d;
        }

        /// <summary>
        /// Stops background tasks, flushes pending saves, and releases resources.
        /// Must be called from the UI thread.
        /// </summary>
        public void Dispose()
        {
            // The render handler and save timer are stopped first so no flush or notification
            // starts during teardown. The wait for the loop is capped at 500 ms, and Dispose goes
            // on regardless; exceptions from cancel or wait are swallowed.
            if (_disposed) return;
            _disposed = true;
            if (_renderingHandler is not null)
            {
                System.Windows.Media.CompositionTarget.Rendering -= _renderingHandler;
                _renderingHandler = null;
            }
            _saveDebounceTimer?.Stop();
            try { _ioLoopCts.Cancel(); _ioLoopTask?.Wait(500); }
            catch { /* best-effort */ }
            finally { _ioLoopCts.Dispose(); }
            // With _disposed already set, _FlushPendingSaves returns early, so this call writes
            // whatever is still pending.
            _FlushPendingSavesSync();
            _config.PropertyChanged -= _Config_PropertyChanged;
        }

        /// <summary>
        /// Public entry point for callers that explicitly request a save.
        /// Marks the save as needed and lets the save timer handle the actual write.
        /// </summary>
        public void SaveState() { _needSaveState = true; }

        /// <summary>
        /// Dirty flags are set on the UI thread and consumed by the flush methods. While
        /// _configSaveSuspendCount is above zero, config changes do not mark a config save.
        /// </summary>
        private bool _disposed;
        private bool _needSaveConfig;
        private bool _needSaveState;
        private int _configSaveSuspendCount;

        /// <summary>Performs pending disk writes off-thread. Only one instance runs at a time.</summary>
        private void _FlushPendingSaves()
        {
            if (_disposed) return;
            if (!_needSaveConfig && !_needSaveState) return;
            // If an earlier state write still holds the flag, the pending flags stay set and the
            // next timer tick, 500 ms later, tries again.
            if (Interlocked.CompareExchange(ref _saveInProgress, 1, 0) != 0) return;

            // Snapshot flags and state objects while we're on the UI thread so the
            // worker doesn't chase mutating properties. The config is written here on
            // the UI thread, where it is edited, so it cannot change during the write.
            RotaryPanelState stateSnapshot = null;
            // The flag is cleared before the write, so a failed save is reported but not retried
            // until the config changes again.
            if (_needSaveConfig)
            {
                _needSaveConfig = false;
                try
                {
                    CoreContext.Current.SaveLocalSettings(_RotaryConfigSettingsKey, _config);
                }
                catch (Exception ex)
                {
                    Messages.Warning(OperatorErrorText.Format(ex));
                }
            }
            if (_needSaveState)
            {
                _needSaveState = false;
                // The snapshot copies the position and home flag on the UI thread; only this
                // object crosses to the worker.
                stateSnapshot = new RotaryPanelState { PositionDegrees = Volatile.Read(ref _position), IsHome = IsHome };
            }

            // With no state to write, the claim has to be released here, because no worker will
            // run to release it.
            if (stateSnapshot is null)
            {
                Interlocked.Exchange(ref _saveInProgress, 0);
                return;
            }

            // Not awaited. The worker's finally releases _saveInProgress, and a failure is
            // reported through Messages.Warning from the pool thread.
            _ = Task.Run(() =>
            {
                try
                {
                    TELVIBEX.Core.CoreContext.Current.SaveLocalSettings(_RotaryPanelStateSettingsKey, stateSnapshot);
                }
                catch (Exception ex)
                {
                    Messages.Warning(OperatorErrorText.Format(ex));
                }
                finally
                {
                    Interlocked.Exchange(ref _saveInProgress, 0);
                }
            });
        }

        /// <summary>
        /// Synchronous flush used on Dispose.  Waits up to 2 s for a save that is
        /// already running; if it does not finish in time the flush is skipped.
        /// </summary>
        private void _FlushPendingSavesSync()
        {
            // Deadline in Environment.TickCount milliseconds. If another save still holds the flag
            // when it passes, the method returns and the pending flags stay unwritten.
            var sw = Environment.TickCount + 2000;
            while (Interlocked.CompareExchange(ref _saveInProgress, 1, 0) != 0)
            {
                if (Environment.TickCount >= sw) return;
                System.Threading.Thread.Sleep(5);
            }
            // Both writes share one try, so a failed config save also skips the state write.
            try
            {
                if (_needSaveConfig)
                {
                    _needSaveConfig = false;
                    CoreContext.Current.SaveLocalSettings(_RotaryConfigSettingsKey, _config);
                }
                if (_needSaveState)
                {
                    _needSaveState = false;
                    var state = new RotaryPanelState { PositionDegrees = Volatile.Read(ref _position), IsHome = IsHome };
                    CoreContext.Current.SaveLocalSettings(_RotaryPanelStateSettingsKey, state);
                }
            }
            catch (Exception ex)
            {
                Messages.Warning(OperatorErrorText.Format(ex));
            }
            finally
            {
                Interlocked.Exchange(ref _saveInProgress, 0);
            }
        }

        private void _WarnIfConfigInvalid()
        {
            // Nothing is shown when Validate returns no issues; otherwise each issue is logged and
            // then all are shown in one dialog.
            var issues = _config.Validate();
            if (issues.Count == 0) return;

            Messages.Warning(string.Format(Tr.T("Ctl_RotaryConfigIssuesFound"), issues.Count));
            foreach (var issue in issues)
                Messages.Warning("  - " + issue);

            // Example: issues "A" and "B" give "• A\n• B".
            string bulleted = "• " + string.Join("\n• ", issues);
            TaskDialog.ShowMessage(
                System.Windows.Application.Current?.MainWindow,
                Tr.T("Rotary_ConfigIssueTitle"),
                string.Format(Tr.T("Rotary_ConfigIssueBodyFormat"), issues.Count, bulleted),
                Tr.T("Rotary_ParamValidation"),
                TaskDialogCommonButtons.OK, TaskDialogIcon.Warning);
        }

        /// <summary>
        /// Runs for every config property change, including changes this class makes, such as speed
        /// clamping. Each branch below refreshes the dependent UI properties before the final line
        /// marks the config dirty.
        /// </summary>
        private void _Config_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RotaryConfig.Unit) || e.PropertyName == nameof(RotaryConfig.WorkDiameter))
            {
                RaisePropertyChanged(nameof(UiPosition));
                RaisePropertyChanged(nameof(UnitLabel));
            }

            if (e.PropertyName == nameof(RotaryConfig.ProgramOrigin) ||
                e.PropertyName == nameof(RotaryConfig.UseSoftLimits) ||
                e.PropertyName == nameof(RotaryConfig.PositiveLimit) ||
                e.PropertyName == nameof(RotaryConfig.NegativeLimit))
            {
                // _UpdateStatusIndicators writes the backing fields without notifying, so the
                // three indicator notifications must follow it.
                _UpdateStatusIndicators();
                RaisePropertyChanged(nameof(UiPosition));
                RaisePropertyChanged(nameof(IsPositiveLimit));
                RaisePropertyChanged(nameof(IsNegativeLimit));
                RaisePropertyChanged(nameof(IsHome));
            }

            if (e.PropertyName == nameof(RotaryConfig.Speed) ||
                e.PropertyName == nameof(RotaryConfig.MinSpeed) ||
                e.PropertyName == nameof(RotaryConfig.MaxSpeed))
            {
                RaisePropertyChanged(nameof(MinSpeedPercent));
                RaisePropertyChanged(nameof(MaxSpeedPercent));
                // May set SpeedPercent, which re-enters this handler; the
                // _isApplyingSpeedPercentConstraints guard stops the nested call from clamping
                // again.
                _EnsureSpeedPercentInRange();
                RaisePropertyChanged(nameof(SpeedPercent));
            }

            if (e.PropertyName == nameof(RotaryConfig.SpeedPercent))
            {
                _EnsureSpeedPercentInRange();
                RaisePropertyChanged(nameof(SpeedPercent));
            }

            // Re-register external I/O whenever the index assignments change.
            if (e.PropertyName == nameof(RotaryConfig.ExternalHome) ||
                e.PropertyName == nameof(RotaryConfig.ExternalJogPos) ||
                e.PropertyName == nameof(RotaryConfig.ExternalJogNeg))
            {
                _RegisterExternalIo();
            }

            // Mark dirty; the save timer will batch the actual write.
            if (_configSaveSuspendCount == 0)
            {
                _needSaveConfig = true;
            }
        }

        /// <summary>
        /// Synchronous counterpart of the poll path that reads the switches on the calling thread.
        /// A failed read counts as inactive here, whereas the poll loop keeps the previous values
        /// when a read fails.
        /// </summary>
        private void _UpdateStatusIndicators()
        {
            double currentUiPos = Volatile.Read(ref _position) - _config.ProgramOrigin;
            bool posLimit = false;
            bool negLimit = false;

            if (_config.UseSoftLimits)
            {
                double minLimit = _config.NegativeLimit;
                double maxLimit = _config.PositiveLimit;
                if (minLimit > maxLimit)
                {
                    double temp = maxLimit;
                    maxLimit = minLimit;
                    minLimit = temp;
                }
                negLimit = currentUiPos <= minLimit + 0.001;
                posLimit = currentUiPos >= maxLimit - 0.001;
            }

            bool hardwareHome = false;
            bool hardwarePosLimit = false;
            bool hardwareNegLimit = false;
            if (_motionCard != null)
            {
                try
                {
                    hardwareHome = _motionCard.IsHomeSwitchActive();
                    hardwarePosLimit = _motionCard.IsPositiveLimitActive();
                    hardwareNegLimit = _motionCard.IsNegativeLimitActive();
                }
                catch
                {
                    // Hardware queries may fail during disconnect.
                }
            }

            _isHome = hardwareHome;
            _isPositiveLimit = posLimit || hardwarePosLimit;
            _isNegativeLimit = negLimit || hardwareNegLimit;
        }

        /// <summary>
        /// Percentages are relative to Speed, with 20 used when Speed is zero or below. Example:
        /// Speed 50, MinSpeed 5 and MaxSpeed 100 give 10..200 %. The swap keeps the range ordered
        /// even if the min and max speeds are reversed.
        /// </summary>
        private (double MinPercent, double MaxPercent) _GetSpeedPercentRange()
        {
            double speedBase = _config.Speed;
            if (speedBase <= 1e-9)
                speedBase = 20d;

            double a = _config.MinSpeed / speedBase * 100.0;
            double b = _config.MaxSpeed / speedBase * 100.0;

            if (a > b)
            {
                double t = b;
                b = a;
                a = t;
            }

            return (a, b);
        }

        private double _ClampSpeedPercent(double value)
        {
            var (minPercent, maxPercent) = _GetSpeedPercentRange();
            if (value < minPercent) return minPercent;
            if (value > maxPercent) return maxPercent;
            return value;
        }

        /// <summary>
        /// Re-entrancy guard for _EnsureSpeedPercentInRange, which can trigger itself through the
        /// config change event.
        /// </summary>
        private bool _isApplyingSpeedPercentConstraints;

        private void _EnsureSpeedPercentInRange()
        {
            if (_isApplyingSpeedPercentConstraints)
                return;

            _isApplyingSpeedPercentConstraints = true;
            try
            {
                double clamped = _ClampSpeedPercent(_config.SpeedPercent);
                if (_config.SpeedPercent != clamped)
                {
                    _config.SpeedPercent = clamped;
                }
            }
            finally
            {
                _isApplyingSpeedPercentConstraints = false;
            }
        }

        /// <summary>
        /// Counts consecutive jog button presses to accelerate continuous jogging.
        /// Only contributes when the jog is pressed repeatedly (less than 400 ms apart).
        /// </summary>
        private int _jogTriggerCount = 0;

        /// <summary>Tracks the direction of the last jog move (1 or -1).</summary>
        private int _lastJogDirection = 0;

        /// <summary>Timestamp of the last jog button press.</summary>
        private DateTime _lastJogTime = DateTime.MinValue;

        /// <summary>
        /// Moves the rotary axis by a relative angle from the current position.
        /// Jogging speed accelerates under consecutive presses.
        /// </summary>
        /// <param name="baseAngle">The base target angle in degrees.</param>
        private async Task MoveRelative(double baseAngle)
        {
            // The direction is taken after inversion, so the acceleration tracking follows the
            // actual motion direction; a zero step gives direction 0.
            DateTime now = DateTime.Now;
            
            // Apply invert jog direction if configured
            double finalAngle = _config.InvertJog ? -baseAngle : baseAngle;
            
            // Determine direction of the jog move
            int currentDir = Math.Sign(finalAngle);
            double adjustedAngle = finalAngle;

            // Evaluate acceleration bonus ONLY for continuous presses: <400ms apart, same direction
            if ((now - _lastJogTime).TotalMilliseconds < 400 && currentDir == _lastJogDirection)
            {
                _jogTriggerCount++;
            }
            else
            {
                // First press in a new jog sequence resets acceleration bonus
                _jogTriggerCount = 1;
            }
            _lastJogTime = now;
            _lastJogDirection = currentDir;

            // Repeated-press acceleration: starts at 1.0 and ramps up the more
            // presses follow each other. Single taps stay precise.
            double accelMultiplier = _jogTriggerCount switch
            {
                <= 2  => 1.0,   // warm-up
                <= 5  => 1.25,
                <= 9  => 1.6,
                <= 14 => 2.2,
                _     => 3.0,
            };

            // Example: SpeedPercent 100 on the sixth consecutive press gives 160; from the
            // fifteenth press on it gives 300. The result is capped at 400 and is not limited by
            // the SpeedPercent range.
            double effectiveSpeed = Math.Min(_config.SpeedPercent * accelMultiplier, 400.0);

            // Clamp to soft limits if enabled
            if (_config.UseSoftLimits)
            {
                // The step is shortened so the move ends on the limit. If nothing remains, the
                // indicators are refreshed and raised instead of moving.
                adjustedAngle = _ClampRelativeMoveToSoftLimits(adjustedAngle);
                if (Math.Abs(adjustedAngle) < 1e-9)
                {
                    _UpdateStatusIndicators();
                    RaisePropertyChanged(nameof(IsPositiveLimit));
                    RaisePropertyChanged(nameof(IsNegativeLimit));
                    RaisePropertyChanged(nameof(IsHome));
                    return;
                }
            }

            // Checked after the counters are updated, so presses made while the axis is busy still
            // count toward acceleration.
            if (_controller.IsBusy) return;

            try
            {
                await _controller.MoveAxisDegrees(adjustedAngle, effectiveSpeed);
                Messages.Info(Tr.F("Rotary_MoveCompleteFormat", Position));
                SaveState();
            }
            catch (Exception ex)
            {
                Messages.Error(OperatorErrorText.Format(ex));
            }
        }

        /// <summary>
        /// Works in logical degrees. Example: limits -90..90, origin 10 and position 95 give
        /// logical 85; a delta of 10 targets 95, which is above 90, so 5 is returned.
        /// </summary>
        private double _ClampRelativeMoveToSoftLimits(double deltaDeg)
        {
            double minLimit = _config.NegativeLimit;
            double maxLimit = _config.PositiveLimit;
            if (minLimit > maxLimit)
            {
                double temp = maxLimit;
                maxLimit = minLimit;
                minLimit = temp;
            }

            double currentLogical = Position - _config.ProgramOrigin;
            double targetLogical = currentLogical + deltaDeg;

            if (targetLogical > maxLimit)
                return maxLimit - currentLogical;

            if (targetLogical < minLimit)
                return minLimit - currentLogical;

            return deltaDeg;
        }

        /// <summary>
        /// Moves the rotary axis to an absolute target angle.
        /// </summary>
        /// <param name="physicalDegrees">Target absolute machine angle in degrees.</param>
        /// <param name="ignoreSoftLimits">If true, disables soft limit clamping.</param>
        private async Task MoveAbsolute(double physicalDegrees, bool ignoreSoftLimits = false)
        {
            // Returns without a message when busy, so a P-point or dialog move requested during
            // motion is dropped.
            if (_controller.IsBusy) return;
            try
            {
                Messages.Info(Tr.F("Rotary_StartingAbsoluteMoveFormat", physicalDegrees));
                // The target is physical, so the delta is measured against the physical Position;
                // only the limit test below uses logical values.
                double delta = physicalDegrees - Position;
                if (_config.UseSoftLimits && !ignoreSoftLimits)
                {
                    double minLimit = _config.NegativeLimit;
                    double maxLimit = _config.PositiveLimit;
                    if (minLimit > maxLimit)
                    {
                        double temp = maxLimit;
                        maxLimit = minLimit;
                        minLimit = temp;
                    }
                    // Both checks test the original target, so at most one of them applies. The
                    // controller is then called without a speed argument, unlike the jog path.
                    double targetLogical = Position - _config.ProgramOrigin + delta;
                    if (targetLogical < minLimit)
                        delta = minLimit - (Position - _config.ProgramOrigin);
                    if (targetLogical > maxLimit)
                        delta = maxLimit - (Position - _config.ProgramOrigin);
                }
                await _controller.MoveAxisDegrees(delta);
                Messages.Info(Tr.F("Rotary_MoveCompleteFormat", Position));
                SaveState();
            }
            catch (Exception ex)
            {
                Messages.Error(OperatorErrorText.Format(ex));
            }
        }

        /// <summary>
        /// Converts a logical target to physical by adding ProgramOrigin; MoveAbsolute subtracts it
        /// again when it checks soft limits.
        /// </summary>
        private Task MoveAbsoluteLogical(double logicalDegrees)
        {
            return MoveAbsolute(_config.ProgramOrigin + logicalDegrees, ignoreSoftLimits: false);
        }

        private Task MoveAbsoluteLogical(double logicalDegrees, bool ignoreSoftLimits)
        {
            return MoveAbsolute(_config.ProgramOrigin + logicalDegrees, ignoreSoftLimits: ignoreSoftLimits);
        }

        /// <summary>
        /// Executes the hardware homing sequence (searching for and leaving the home switch).
        /// </summary>
        private async Task Home()
        {
            // The status refresh and SaveState below run even when homing throws, so the
            // indicators and the saved position follow wherever the axis stopped.
            if (_controller.IsBusy) return;

            Messages.Info(Tr.T("Rotary_HomingStarted"));
            try
            {
                // The controller is given a reader for the live position rather than a fixed
                // value.
                await _controller.RunHomingSequence(() => Position);
            }
            catch (Exception ex)
            {
                Messages.Error(OperatorErrorText.Format(ex));
            }
            _UpdateStatusIndicators();
            SaveState();
        }

        /// <summary>
        /// Sets the current physical rotary position as the new ProgramOrigin (Absolute Zero).
        /// Subsequent logical jogs, homing, and P-point goto commands will be relative to this origin.
        /// </summary>
        private async Task SetCurrentAsZero()
        {
            // A busy axis gets an explanatory dialog instead of the silent return the move paths
            // use.
            if (_controller.IsBusy)
            {
                TaskDialog.ShowMessage(
                    System.Windows.Application.Current.MainWindow,
                    Tr.T("Rotary_CannotZeroTitle"),
                    Tr.T("Rotary_CannotZeroBody"),
                    Tr.T("Rotary_Hint"),
                    TaskDialogCommonButtons.OK,
                    TaskDialogIcon.Warning);
                return;
            }

            var result = TaskDialog.ShowMessage(
                System.Windows.Application.Current.MainWindow,
                Tr.T("Rotary_ZeroConfirmTitle"),
                Tr.T("Rotary_ZeroConfirmBody"),
                Tr.T("Rotary_Hint"),
                TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                TaskDialogIcon.Warning);

            if (result == TaskDialogResults.Yes)
            {
                Messages.Info(Tr.T("Rotary_SettingCurrentAsOrigin"));
                // Indicators are refreshed and the state saved only when the controller returns
                // true; it is given the current physical position.
                if (_controller.ResetOrigin(Position))
                {
                    _UpdateStatusIndicators();
                    Messages.Info(Tr.T("Rotary_OriginSetSuccess"));
                    SaveState();
                }
            }
        }
    }
}
