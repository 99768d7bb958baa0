/*
 * Drives the batch area of the processing toolbar, switching the continuous, selection,
 * total-count, part-count and time controls between their ordinary values and a bound mode view
 * model (rotary or relief). The model is inspected by reflection, so any object that exposes the
 * named properties can drive these controls. Batch copy targets come from the local limit setting,
 * the total-count text and the parts already completed. Tiled runs feed elapsed time and part
 * counts into lifetime statistics through a begin, record, end sequence. An idle dispatcher timer
 * and a source observer keep F2 preparation scheduled and invalidated as the owner or document
 * changes, and multi-head correction switches the active board temporarily and restores it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using AvalonDock;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using System.Diagnostics.CodeAnalysis;

namespace TELVIBEX.Window
{
    public partial class MainWindowProcessingParameterBar : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Mode view model the batch controls are bound to, or null while they show ordinary
        /// values; compared by reference so the same model is never rebound.
        /// </summary>
        object _batchModel;
        /// <summary>
        /// Raised for the whole rebind or restore in SetBatchContext and cleared in its finally
        /// block, even if binding throws.
        /// </summary>
        bool _changingBatchContext;
        /// <summary>
        /// Snapshot of the ordinary control values, taken when a model first takes over and
        /// restored and cleared when the model is removed.
        /// </summary>
        BatchDisplay _ordinaryBatch;
        /// <summary>
        /// Clock reading, in milliseconds, already added to lifetime processing time during the
        /// current tiled batch; BeginTiledBatchTiming resets it to zero.
        /// </summary>
        long _tiledBatchRecordedMilliseconds;
        System.Windows.Threading.DispatcherTimer _f2PreparationTimer;
        TiledMarkingSourceObserver _f2PreparationObserver;
        TELVIBEX.Core.Topology.Model _f2PreparationDocument;
        MainWindow _f2PreparationOwner;
        /// <summary>
        /// Stopwatch timestamp of the most recent ScheduleF2Preparation call.
        /// </summary>
        long _f2PreparationScheduledAt;
        bool _f2PrewarmEnabled;
        bool _f2PreparationPending;
        bool _f2PreparationBusy;
        bool _f2PreparationWasRunning;
        private System.Threading.CancellationTokenSource _cc3dMultiHeadPreviewCancellation;
        bool _windowCloseCommitted;
        long _markRestartGeneration;
        System.Windows.Threading.DispatcherOperation _pendingMarkRestart;
        long _wrappedMarkRevision;
        WrappedMarkKey _wrappedMarkKey;
        System.Threading.CancellationTokenSource _wrappedMarkBuildCancellation;
        Task<WrappedMarkResult> _wrappedMarkPreparation;
        Task<WrappedMarkResult> _wrappedMarkWorker;

        /// <summary>
        /// Instance used by the static multi-head hotkey handler; while it is null, that handler
        /// declines every key.
        /// </summary>
        private static MainWindowProcessingParameterBar _loadedInstance;

        TELVIBEX.Laser.Protocol.ILaserHardwareService _subscribedService;
        string _activeBoardProfileId;
        TELVIBEX.Laser.Protocol.LaserBoardConnection _activeBoardProfileConnection;
        bool _synchronizingBoardLaserType;
        MarkRunContext _activeMarkRun;
        long _nextMarkRunId;
        int _redLightStopBeforeMarkPending;
        volatile bool _redLightLaunching;
        string _activeRedLightDiagnosticId;
        bool _markFromHardwareTrigger;
        ProcessingProgressDialog _progressDialog;
        bool _hwFailureNotifiedThisRun;
        System.Windows.Input.KeyBinding _f1Binding;
        System.Windows.Input.KeyBinding _f2Binding;
        MainWindow _modeOwner;
        long _lastF2HotkeyTick;
        const long F2HotkeyRepeatGuardMs = 200L;
        const string _SettingsKey = "ProcessingBarSettings";
        bool _settingsLoaded;
        ProcessingOptionsLayout? _processingOptionsLayout;
        bool _processingOptionsCompact;
        bool _processingOptionsLayoutUpdatePending;
        const string _LifetimeKey = "LifetimeStatistics";
        static bool _appBootInitialized;
        bool _loadingSettings;
        ProcessingBarSettings _pendingSettings;
        LifetimeStatistics _pendingStats;
        System.Threading.Thread _persistThread;
        volatile bool _persistThreadStarted;
        volatile bool _markTimerSessionActive;
        volatile bool _markExecutionRunning;
        volatile bool _markTimerContinuousSession;
        volatile bool _multiBoardMarkSession;
        volatile bool _markTimerConfirmedPaused;
        int _markTimerSessionId;
        volatile bool _ccActive;
        ContinuousMarkingProgress _ccPendingProgress;
        long _ccAppliedPasses;
        long _ccAppliedCopies;
        long _ccPendingTimeMs;
        int _ccSessionBaseLifetime;
        internal readonly System.Windows.Controls.Button NormalThreeDTrajectoryPreviewButton;
        volatile bool _boardModelQueryRunning;
        bool _powerOn;

        internal void SetRotaryBatchContext(object model, bool busy = false)
        {
            SetBatchContext(model, busy);
        }

        private void SetBatchContext(object model, bool busy = false)
        {
            // Reads the field, not the parameter; every call comes after _batchModel has been set
            // to model, so both name the same object.
            bool HasProperty(string name) => _batchModel?.GetType().GetProperty(name) is not null;
            // Editable bindings are two-way, write on every change and surface setter exceptions
            // as validation errors; read-only ones are one-way and show a dash for a null source
            // value.
            void Bind(DependencyObject target, DependencyProperty property, string path,
                bool editable)
            {
                BindingOperations.SetBinding(target, property, new Binding(path)
                {
                    Source = model,
                    Mode = editable ? BindingMode.TwoWay : BindingMode.OneWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    ValidatesOnExceptions = true,
                    TargetNullValue = editable ? DependencyProperty.UnsetValue : "—"
                });
            }
            // Rebinding runs only when the model reference changes; the visibility, enabled and
            // tooltip updates below run on every call, so a change in busy alone still applies.
            if (!ReferenceEquals(model, _batchModel))
            {
                // Closes the options popup so it does not stay open across a context change.
                ProcessingOptionsPopup.IsOpen = false;
                _changingBatchContext = true;
                try
                {
                    // Snapshot only on the ordinary-to-model transition; a switch from one model
                    // straight to another keeps the first snapshot, so ordinary values survive a
                    // chain of mode switches.
                    if (_batchModel is null && model is not null)
                        _ordinaryBatch = new BatchDisplay(
                            ContinuousProcessing.IsChecked,
                            SelectionProcessing.IsChecked, TotalCount.Text,
                            PartCount.Text, CurrentMarkTime.Text);
                    // ClearBinding also clears the property value, which is why the snapshot is
                    // written back afterwards as plain local values instead of going through a
                    // binding into the previous model.
                    ClearBatchBindings();
                    _batchModel = model;
                    if (model is not null)
                    {
                        Bind(ContinuousProcessing,
                            ToggleButton.IsCheckedProperty, "ContinuousMark", true);
                        // SelectMark is bound only when the model has it; otherwise the toggle is
                        // collapsed further down.
                        if (HasProperty("SelectMark"))
                            Bind(SelectionProcessing, ToggleButton.IsCheckedProperty,
                                "SelectMark", true);
                        Bind(TotalCount, TextBox.TextProperty, "TotalCount", true);
                        // Part count and total time are display-only and follow the model one way.
                        Bind(PartCount, TextBlock.TextProperty,
                            "TotalMarkCount", false);
                        Bind(CurrentMarkTime, TextBlock.TextProperty,
                            "TotalTimeText", false);
                    }
                    else
                    {
                        // Without a snapshot, the controls keep whatever values clearing the
                        // bindings left them with.
                        if (_ordinaryBatch is { } previous)
                        {
                            ContinuousProcessing.IsChecked = previous.Continuous;
                            SelectionProcessing.IsChecked = previous.Selected;
                            TotalCount.Text = previous.Total;
                            PartCount.Text = previous.Parts;
                            CurrentMarkTime.Text = previous.Time;
                            _ordinaryBatch = null;
                        }
                    }
                }
                finally
                {
                    _changingBatchContext = false;
                }
            }
            // The selection toggle is visible in ordinary mode, or when the model exposes
            // SelectMark.
            SelectionProcessing.Visibility = model is null || HasProperty("SelectMark")
                ? Visibility.Visible : Visibility.Collapsed;
            // Chained assignment: all four controls share one enabled state, off while busy.
            ContinuousProcessing.IsEnabled =
                SelectionProcessing.IsEnabled =
                TotalCount.IsEnabled =
                ResetCountButton.IsEnabled = !busy;
            // The reset button also needs a reset command property on a bound model; for example,
            // with busy false, a model with only ResetCommand leaves it enabled, and a model with
            // neither disables it.
            ResetCountButton.IsEnabled &= model is null
                || HasProperty("ResetCountCommand")
                || HasProperty("ResetCommand");
            // Tooltip takes the model's CounterStatusText when present; in ordinary mode or
            // without that property it becomes null.
            PartCount.ToolTip = model?.GetType().GetProperty(
                "CounterStatusText")?.GetValue(model);
            // Red-light options stay visible only in ordinary mode or for a relief model, and are
            // hidden for rotary models.
            RedLightOptions.Visibility =
                model is null or ReliefMarkPanelViewModel
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ClearBatchBindings()
        {
            BindingOperations.ClearBinding(
                ContinuousProcessing, ToggleButton.IsCheckedProperty);
            BindingOperations.ClearBinding(
                SelectionProcessing, ToggleButton.IsCheckedProperty);
            BindingOperations.ClearBinding(TotalCount, TextBox.TextProperty);
            BindingOperations.ClearBinding(PartCount, TextBlock.TextProperty);
            BindingOperations.ClearBinding(
                CurrentMarkTime, TextBlock.TextProperty);
        }

        /// <summary>
        /// Returns true without checking when no model is bound, continuous is not on, or the model
        /// reports IsOfflineOnly.
        /// </summary>
        internal bool TryCommitRotaryBatchInputs()
        {
            if (_batchModel is null || ContinuousProcessing.IsChecked != true
                || _batchModel.GetType().GetProperty("IsOfflineOnly")?.GetValue(
                    _batchModel) is true)
                return true;
            // Pushes the pending text into the model first, so binding validation has run before
            // the error state is read.
            TotalCount.GetBindingExpression(
                TextBox.TextProperty)?.UpdateSource();
            // Needs a non-negative integer in the current culture: "-3", "abc" or a validation
            // error publishes the quantity message and returns false.
            if (Validation.GetHasError(TotalCount) ||
                !int.TryParse(TotalCount.Text, NumberStyles.Integer,
                    CultureInfo.CurrentCulture, out var total) || total < 0)
            {
                MarkingOperationFeedback.Publish(AxisSettingsText.T(
                    "RotaryMarkingQuantityInvalid"), true);
                return false;
            }
            return true;
        }

        internal bool TryCommitBatchHotkeyEdit(DependencyObject focused)
        {
            // Skips the commit and returns true only when TotalCount has focus with a model bound
            // that is either relief or has continuous off; every other case goes to
            // TryCommitPendingMarkEdit.
            if (!ReferenceEquals(focused, TotalCount)
                || _batchModel is null
                || _batchModel is not ReliefMarkPanelViewModel
                    && ContinuousProcessing.IsChecked == true)
                return TryCommitPendingMarkEdit(focused);
            return true;
        }

        /// <summary>
        /// False means no mode model is bound; true means the request belongs to the model, whether
        /// or not a reset ran.
        /// </summary>
        private bool TryResetModeBatchCount()
        {
            if (_batchModel is null)
                return false;
            // Each check below returns true without resetting; a property the model lacks reads as
            // null and passes its check.
            if (!ResetCountButton.IsEnabled)
                return true;
            var model = _batchModel.GetType();
            if (model.GetProperty("IsOperationRunning")?.GetValue(_batchModel) is true)
                return true;
            if (model.GetProperty("IsMarking")?.GetValue(_batchModel) is true)
                return true;
            if (model.GetProperty("CanJog")?.GetValue(_batchModel) is false)
                return true;
            // ResetCountCommand is preferred over ResetCommand, and the command runs only if
            // CanExecute(null) allows it.
            if ((model.GetProperty("ResetCountCommand") ??
                    model.GetProperty("ResetCommand"))?.GetValue(
                    _batchModel) is System.Windows.Input.ICommand command
                && command.CanExecute(null))
                command.Execute(null);
            return true;
        }

        /// <summary>
        /// Resolves the hardware copy target for a batch. Zero means
        /// continuous processing without a limit; null means single
        /// processing.
        /// </summary>
        internal static int? ResolveTiledBatchCopies(
            bool continuous, int total, int parts, bool limitEnabled)
        {
            // Examples: limit off gives 0 when continuous and null otherwise; limit on,
            // continuous, total 10, parts 4 gives 6; total 0 gives 0 (unlimited); total 10, parts
            // 10 throws.
            if (!limitEnabled) return continuous ? 0 : null;
            if (total < 0)
                throw new ArgumentOutOfRangeException(nameof(total));
            // Checked before the continuous test, so a reached target blocks single processing
            // too.
            if (total > 0 && parts >= total)
            {
                throw new InvalidOperationException(
                    Tr.T("MW_TargetCountReached"));
            }
            return continuous
                ? (total > 0 ? checked(total - parts) : 0)
                : null;
        }

        internal int? ReadTiledBatchCopies()
        {
            // Lifetime part count serves as the completed parts.
            return ReadBatchCopies(_settings.LifetimePartCount);
        }

        private int? ReadBatchCopies(int completedParts)
        {
            // Settings are read on every call; a missing context or stored entry falls back to
            // defaults.
            var cfg = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings")
                      ?? new ConfigParametersSettings();
            bool limit = cfg.LimitProcessingByTargetCount;
            bool cont = ContinuousProcessing.IsChecked == true;
            if (!limit)
                return cont ? 0 : null;
            // The text is parsed only when the limit is on; invalid text throws ArgumentException,
            // which TryReadReliefBatchCopies turns into published feedback.
            if (!int.TryParse(TotalCount.Text, NumberStyles.Integer,
                    CultureInfo.CurrentCulture, out var total) || total < 0)
            {
                throw new ArgumentException(AxisSettingsText.T(
                    "RotaryMarkingQuantityInvalid"));
            }
            return ResolveTiledBatchCopies(cont, total, completedParts, limit);
        }

        internal long TiledPartCount => _settings.LifetimePartCount;

        internal TimeSpan TiledActiveElapsed =>
            _markExecutionClock.Elapsed;

        internal PausableElapsedClock TiledTimingClock =>
            _markExecutionClock;

        /// <summary>
        /// Must precede RecordTiledBatchCompletion, since it zeroes the baseline the recorded time
        /// deltas are measured from.
        /// </summary>
        internal void BeginTiledBatchTiming()
        {
            _tiledBatchRecordedMilliseconds = 0L;
            StartMarkTimerSession(continuous: true);
            OnMarkExecutionStarted();
        }

        /// <summary>
        /// Adds only the time since the previous record: readings of 5000 ms then 8000 ms add 5000
        /// then 3000. Math.Max keeps a clock reading below the baseline from subtracting.
        /// </summary>
        internal void RecordTiledBatchCompletion(int completedParts, long completedPasses)
        {
            _lifetimeStats.TotalProcessedPartCount += completedParts;
            var recordedMilliseconds = (long)_markExecutionClock.Elapsed.TotalMilliseconds;
            _lifetimeStats.TotalProcessingTimeMs +=
                Math.Max(0L, recordedMilliseconds - _tiledBatchRecordedMilliseconds);
            _tiledBatchRecordedMilliseconds = recordedMilliseconds;
            // A part count past int range throws OverflowException from checked.
            UpdateBatchCount(checked(_settings.LifetimePartCount + completedParts), completedPasses);
        }

        internal void EndTiledBatchTiming()
        {
            // Stops the timer session before persisting counts.
            StopMarkTimerSession();
            PersistCount(true);
        }

        void StartF2Preparation()
        {
            // Starting again first tears down any earlier timer and observer.
            StopF2Preparation();
            // Prewarm is off only when this environment variable equals "1"; then nothing starts
            // and the earlier stop leaves all state cleared.
            _f2PrewarmEnabled = Environment.GetEnvironmentVariable(
                    "SOLROVIA_DISABLE_F2_PREWARM") != "1";
            if (!_f2PrewarmEnabled) return;
            // Ticks at ApplicationIdle priority every 250 ms, so a prewarm step runs only once the
            // dispatcher has no higher-priority work.
            _f2PreparationTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle, Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(250) };
            _f2PreparationTimer.Tick += F2PreparationTick;
            _f2PreparationTimer.Start();
            // Marks the first preparation pending immediately instead of waiting for a source
            // change.
            ScheduleF2Preparation();
        }

        // Each tick of the idle timer runs one prewarm step (MainWindowProcessingParameterBar.F2Prewarm.cs).
        void F2PreparationTick(object sender, EventArgs e) => PrewarmF2PreparationAsync();

        void StopF2Preparation()
        {
            if (_f2PreparationTimer is not null)
            {
                _f2PreparationTimer.Stop();
                // Unsubscribing and dropping the timer releases its hold on this control.
                _f2PreparationTimer.Tick -= F2PreparationTick;
                _f2PreparationTimer = null;
            }
            _f2PreparationObserver?.Dispose();
            _f2PreparationObserver = null;
            // The owner is told to discard its normal F2 preparation before its reference is
            // dropped.
            _f2PreparationOwner?.InvalidateNormalF2Preparation();
            _f2PreparationOwner = null;
            _f2PreparationDocument = null;
            InvalidateWrappedMarkPreparation();
            _f2PrewarmEnabled = false;
            _f2PreparationPending = false;
        }

        /// <summary>
        /// Each schedule invalidates the owner's normal preparation, stamps the time and sets the
        /// pending flag.
        /// </summary>
        void ScheduleF2Preparation()
        {
            _f2PreparationOwner?.InvalidateNormalF2Preparation();
            _f2PreparationScheduledAt = Stopwatch.GetTimestamp();
            _f2PreparationPending = true;
        }

        private void UpdateF2PreparationSource(MainWindow owner, TELVIBEX.Core.Topology.Model document)
        {
            // The observer is created once and reused; every source change drops wrapped-mark
            // preparation and reschedules.
            _f2PreparationObserver ??= new TiledMarkingSourceObserver(Dispatcher, _ =>
            {
                InvalidateWrappedMarkPreparation();
                ScheduleF2Preparation();
            });
            // Same owner and document returns early with no reschedule, so repeated calls cost
            // nothing.
            if (ReferenceEquals(owner, _f2PreparationOwner) &&
                ReferenceEquals(document, _f2PreparationDocument))
                return;
            // The outgoing owner is invalidated before being replaced, then the observer is
            // reattached to the new document.
            _f2PreparationOwner?.InvalidateNormalF2Preparation();
            InvalidateWrappedMarkPreparation();
            _f2PreparationOwner = owner;
            _f2PreparationDocument = document;
            _f2PreparationObserver.Attach(document);
            ScheduleF2Preparation();
        }

        internal static bool TryHandleMultiHeadCc3dHotkey(Key key)
        {
            var instance = _loadedInstance;
            // Returns false, leaving the key to others, when no instance is loaded, normal 3D mode
            // is inactive, the multi-head layout is disabled, or the key is neither F1 nor F2.
            if (instance is null || !instance.IsActiveNormalThreeDMode()
                || !MultiHeadLayoutStore.Load().Enabled
                || key is not Key.F1 and not Key.F2)
            {
                return false;
            }
            // F1 maps to the red-light click and F2 to the mark click, with the instance as sender
            // and null arguments.
            if (key == Key.F1)
                instance.OnRedLightClick(instance, null);
            else
                instance.OnMarkClick(instance, null);
            return true;
        }

        private Task ResumeMarkAfterMultiHeadPreviewAsync(Task preview)
            => ResumeCc3dMarkAfterPreviewAsync(preview);

        internal static LaserBoardConnection ResolveMultiHeadCorrectionTarget(
            MultiHeadDefinition head,
            IReadOnlyList<LaserBoardConnection> boards)
        {
            // A null board list counts as empty and null entries are skipped; the stable id must
            // match case-insensitively exactly once, so zero matches or duplicates both throw.
            if (head is null || string.IsNullOrWhiteSpace(head.StableBoardId))
                throw new InvalidOperationException(Tr.T("ReferenceUi_SelectHeadBoard"));
            var matching = (boards ?? Array.Empty<LaserBoardConnection>())
                .Where(board => board is not null
                    && string.Equals(board.StableId, head.StableBoardId,
                        StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matching.Length != 1)
                throw new InvalidOperationException(Tr.T("ReferenceUi_HeadBoardUnavailable"));
            return matching[0];
        }

        internal void OpenMultiHeadCorrection(MultiHeadDefinition head, System.Windows.Window owner)
        {
            // Order matters: busy state throws, a denied permission returns silently, and a
            // missing head board id throws before any board is touched.
            if (MainWindow.IsMultiHeadWorkspaceBusy)
                throw new InvalidOperationException(Tr.T("MultiHeadDock_Busy"));
            if (!UserSession.EnsurePermission(UserPermission.ConfigParameters, owner))
                return;
            if (head is null || string.IsNullOrWhiteSpace(head.StableBoardId))
                throw new InvalidOperationException(Tr.T("ReferenceUi_SelectHeadBoard"));
            // With no connected board for the head, the stored profile is edited offline instead.
            if (!BoardManager.Boards.Any(board => string.Equals(board.StableId,
                    head.StableBoardId, StringComparison.OrdinalIgnoreCase)))
            {
                OpenOfflineHeadCorrection(head, owner);
                return;
            }

            var target = ResolveMultiHeadCorrectionTarget(head, BoardManager.Boards);
            // Remembered so the finally block can return to it even if selection or the dialog
            // throws.
            var previous = BoardManager.ActiveBoard;
            try
            {
                // Selection must succeed, the active board must be this exact object, and its
                // profile must activate.
                if (!BoardManager.SelectBoard(target.DevicePath)
                    || !ReferenceEquals(BoardManager.ActiveBoard, target)
                    || !ActivateBoardProfile(target, true))
                {
                    throw new InvalidOperationException(Tr.T("ReferenceUi_HeadProfileUnavailable"));
                }

                var dialog = new ConfigParametersDialog(
                    ConfigParametersDialog.Tab.Area)
                {
                    Owner = owner,
                    Title = $"{Tr.T("ReferenceUi_Correction")} · {head.Name} · {target.StableId}"
                };
                // Pins the dialog to the target board, with an accessor for whichever board is
                // active later.
                dialog.PinToBoard(target, () => BoardManager.ActiveBoard);
                dialog.ShowDialog();
            }
            finally
            {
                // Restores the previous board only if the target is still active and the previous
                // one is still connected; the profile and field are then refreshed for whichever
                // board ends up active.
                if (ReferenceEquals(BoardManager.ActiveBoard, target) && previous is not null
                    && BoardManager.Boards.Any(board => ReferenceEquals(board, previous)))
                {
                    BoardManager.SelectBoard(previous.DevicePath);
                }
                ActivateBoardProfile(BoardManager.ActiveBoard, true);
                ResolveModeOwner()?.RefreshNormalThreeDFieldFromRuntimeSettings(
                    true, true);
                ResolveModeOwner()?.Docking?.RefreshProcessingBarMode();
            }
        }

        private void OpenOfflineHeadCorrection(MultiHeadDefinition head, System.Windows.Window owner)
        {
            var stableId = head.StableBoardId;
            // The signature taken at open is compared on save; if the stored profile changed
            // meanwhile, the save throws and nothing is written.
            var existing = BoardConfigProfileStore.LoadExistingForStableId(stableId);
            var original = ProfileSignature(existing);
            var dialog = ConfigParametersDialog.CreateDetachedHeadCorrection(
                existing ?? new ConfigParametersSettings(), settings =>
                {
                    var current = ProfileSignature(
                        BoardConfigProfileStore.LoadExistingForStableId(stableId));
                    if (original != current)
                    {
                        throw new InvalidOperationException(Tr.T("ReferenceUi_HeadProfileChanged"));
                    }
                    CalibrationSettingsPersistence.SaveProfileForStableId(
                        AppContext.Current.CalibrationDataDirectory, settings, stableId);
                    // Clears the remembered active profile id when it names this board.
                    if (string.Equals(_activeBoardProfileId, stableId,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        _activeBoardProfileId = null;
                    }
                });
            dialog.Owner = owner;
            dialog.Title = $"{Tr.T("ReferenceUi_Correction")} · {head.Name} · {stableId}";
            dialog.ShowDialog();
        }

        /// <summary>
        /// Null settings give a null signature, so two missing profiles compare equal.
        /// </summary>
        private static string ProfileSignature(ConfigParametersSettings settings)
            => settings is null ? null : Serializer.Serialize(settings,
                new SerializationContext(SerializationScope.SettingsFile));

        internal static Action<int> ObserveProductionCopies(
            ProductionLogWorkpieceSession session,
            long precedingCopies,
            Func<TimeSpan> activeElapsed,
            Action<int> onCompleted = null,
            ProductionLogWorkpieceSession.OutputObserver objectOutput = null)
        {
            // Without a session, onCompleted is returned unchanged, possibly null.
            if (session is null) return onCompleted;
            return count =>
            {
                // Negative counts count as zero; with 5 preceding copies and count 3 the session
                // records 8, and checked throws on overflow.
                session.CompleteCopies(checked(
                        precedingCopies + Math.Max(0, count)), activeElapsed());
                objectOutput?.ConfirmCopies(Math.Max(0, count));
                onCompleted?.Invoke(count);
            };
        }

        internal void RefreshModeBatchControls(
            ReliefMarkPanelViewModel relief,
            object rotaryModel = null,
            bool rotaryBusy = false,
            bool multiFile = false)
        {
            // A relief model drives the controls only if it supports batch controls; otherwise the
            // rotary model, or null for ordinary mode, is bound.
            var reliefModel = relief?.SupportsBatchControls == true;
            var busy = reliefModel && (relief.IsMarking
                || relief.IsModelOperationBusy || relief.IsPreviewing
                || relief.IsRedLightPreviewing
                || relief.IsRedLightMarkHandoffPending);
            SetBatchContext(reliefModel ? relief : rotaryModel, busy || rotaryBusy);
            // A relief view without batch support, or a multi-file run, hides the options host and
            // time and closes the popup.
            var normal = !multiFile && (relief is null || reliefModel);
            ProcessingOptionsHost.Visibility = CurrentMarkTime.Visibility =
                normal ? Visibility.Visible : Visibility.Collapsed;
            if (!normal) ProcessingOptionsPopup.IsOpen = false;
        }

        internal bool TryReadReliefBatchCopies(
            ReliefMarkPanelViewModel relief, out int? copies)
        {
            copies = null;
            // When the relief model is not the bound one, copies stay null and the call succeeds.
            if (!ReferenceEquals(_batchModel, relief)) return true;
            // The relief model's TotalMarkCount stands in as completed parts; argument or
            // target-reached errors are published and return false.
            try { copies = ReadBatchCopies(relief.TotalMarkCount); return true; }
            catch (Exception ex) when (ex is ArgumentException
                || ex is InvalidOperationException)
            {
                MarkingOperationFeedback.Publish(ex.Message, true);
                return false;
            }
        }

        internal event Action ActionPresentationChanged;

        internal void InvokeToolbarKey(Key key)
        {
            // A hotkey acts only while its toolbar button is enabled.
            if (key == Key.F1 && RedLightButton.IsEnabled)
                OnRedLightHotkey();
            else if (key == Key.F2 && MarkButton.IsEnabled)
                OnMarkHotkey();
        }

        /// <summary>
        /// Needs no multi-file mark, a resolvable owner in normal 3D mark mode, and tiled output
        /// inactive.
        /// </summary>
        internal bool CanConfigureEngravingRepeat =>
            !AppCommands.IsMultiFileMarkActive
            && ResolveModeOwner() is { }
                owner
            && owner.IsNormalThreeDMarkModeActive
            && !owner.IsTiledOutputActive;

        /// <summary>
        /// Opens the repeat plan of the current document; a plan overrides the continuous option
        /// of normal 3D marks.
        /// </summary>
        private void EngravingRepeatButton_Click(object sender, RoutedEventArgs e)
        {
            var document = InteractiveContext.Current?.Document;
            // Rechecked here since the click can arrive after the conditions have changed.
            if (!CanConfigureEngravingRepeat || document is null) return;
            new EngravingRepeatDialog(document) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
        }
        internal bool ShowsModeParameters =>
            ModeParametersButton.Visibility == Visibility.Visible;
        internal bool CanOpenModeParameters =>
            ShowsModeParameters && ModeParametersButton.IsEnabled;
        internal string ToolbarParametersHint =>
            ModeParametersButton.Content as string;

        internal void OpenModeParameters()
        {
            if (!CanOpenModeParameters) return;
            // 2.5D mode takes precedence, then rotary mode; otherwise the owner opens its tiled
            // toolbar parameters.
            if (IsActive25DMode())
            {
                TryHandleActive25DHotkey(Key.F3, null, true);
                return;
            }
            if (IsActiveRotaryAxisMode())
            {
                AppCommands.TryHandleRotaryWorkflowKey(Key.F3);
                return;
            }
            ResolveModeOwner()?.TryOpenTiledToolbarParameters();
        }
    }
}
