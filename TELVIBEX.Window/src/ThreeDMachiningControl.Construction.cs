/*
 * Builds, loads and unloads the wizard part of this machining control, all of it driving one
 * shared relief view model. The constructor wires the lamp timer and lifetime events and logs how
 * long each construction stage took. OnLoaded yields to the dispatcher, then subscribes button and
 * view-model handlers, syncs the view model with the document and selection, restores saved
 * crystal fit on the first load only, hooks the host windows and logs per-stage timings.
 * OnUnloaded removes those subscriptions and bumps a load version so that a pending load pass
 * gives up. TryPrepareWizardMark parses the wizard boxes into the view model before a mark or
 * preview, and the crystal-fit methods parse, store and restore the crystal dimensions under one
 * local-settings key.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Relief;
using TELVIBEX.Interaction.Panels.Relief;

namespace TELVIBEX.Window
{
    public partial class ThreeDMachiningControl : UserControl
    {
        /// <summary>
        /// Wizard step state; TryPrepareWizardMark configures it with the current crystal fit and
        /// asks it whether marking may start.
        /// </summary>
        ReliefWizardState _wizard = new ReliefWizardState();
        double _reliefWizardLayerHeight = 0.05;
        double _crystalWizardLayerHeight = 0.05;
        /// <summary>
        /// Starts as an already completed task, so awaiting it before any read has been started
        /// returns at once.
        /// </summary>
        Task _zReadTask = Task.CompletedTask;

        /// <summary>Shared wizard state.</summary>
        public ReliefMarkPanelViewModel ReliefVm => ReliefMarkPanelViewModel.Shared;

        /// <summary>
        /// Read from ReliefZAxisHost.Current on every access instead of being cached in a field.
        /// </summary>
        static TELVIBEX.Interaction.Panels.Relief.ReliefZAxisDriver Z => TELVIBEX.Interaction.Panels.Relief.ReliefZAxisHost.Current;

        /// <summary>
        /// The public constructor always builds the non-object workflow.
        /// </summary>
        public ThreeDMachiningControl() : this(false) { }

        /// <summary>
        /// NaN means that no extrude depth is held; OnUnloaded resets it to NaN along with the
        /// selected artwork.
        /// </summary>
        double _selectedExtrudeDepth = double.NaN;

        /// <summary>
        /// One stopwatch times three stages: XAML, view-model binding as the difference, and wizard
        /// setup as the remainder. For example, readings of 40 ms after InitializeComponent, 45 ms
        /// after DataContext and 70 ms at logging give xamlMs 40, viewModelMs 5 and wizardMs 25.
        /// </summary>
        internal ThreeDMachiningControl(bool objectWorkflow)
        {
            _objectWorkflow = objectWorkflow;
            var construction = Stopwatch.StartNew();
            InitializeComponent();
            long xamlMs = construction.ElapsedMilliseconds;
            MarkingFeedbackVisibility.Attach(StlStatusText);
            DataContext = ReliefVm;
            long viewModelMs = construction.ElapsedMilliseconds - xamlMs;
            InitializeWizard();
            // Ticks every 300 ms at Background priority; OnLoaded starts it and OnUnloaded stops
            // it.
            _lampTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = System.TimeSpan.FromMilliseconds(300.0)
            };
            _lampTimer.Tick += OnLampTick;
            // These lifetime and engagement handlers are attached once for the life of the
            // instance; OnUnloaded does not remove them, so they still fire when the control is
            // loaded again.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsKeyboardFocusWithinChanged += OnFocusWithinChanged;
            MouseEnter += OnEngagementMouse;
            MouseLeave += OnEngagementMouse;
            HardwareRuntimeLog.Write("UI.25D.WizardConstructionStages", data: new Dictionary<string, object?>
            {
                ["xamlMs"] = xamlMs,
                ["viewModelMs"] = viewModelMs,
                ["wizardMs"] = construction.ElapsedMilliseconds - xamlMs - viewModelMs
            });
        }


        /// <summary>
        /// Each pass takes a new load version. If Unloaded or another Loaded runs while this pass
        /// awaits the dispatcher, the versions differ and this pass stops without touching state.
        /// Exceptions are caught inside because an exception escaping an async void method is
        /// raised on the dispatcher.
        /// </summary>
        async void OnLoaded(object sender, RoutedEventArgs e)
        {
            int loadVersion = ++_wizardLoadVersion;
            var loadClock = Stopwatch.StartNew();
            var stages = new Dictionary<string, object?>();
            // The initializing flag is set before the first await, so navigation is refreshed
            // while the restore is pending; only the current pass clears it again, in finally.
            _wizardInitializing = true;
            UpdateWizardNavigation();
            try
            {
                // Yields so that work already queued at Input priority or higher runs first;
                // queueWaitMs records how long that wait took.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Input);
                stages["queueWaitMs"] = loadClock.ElapsedMilliseconds;
                // A stale or unloaded pass returns here, and its finally block skips logging
                // because the versions no longer match.
                if (!IsLoaded || loadVersion != _wizardLoadVersion)
                    return;
            // Each handler is removed and then re-added, so a repeated Loaded leaves exactly one
            // subscription instead of stacking duplicates.
            JogUpButton.Click -= OnJogUp;    JogUpButton.Click += OnJogUp;
            JogDownButton.Click -= OnJogDown; JogDownButton.Click += OnJogDown;
            FocusFinderButton.Click -= OnFocusFinder; FocusFinderButton.Click += OnFocusFinder;
            RedLightButton.Click -= OnRedLightPreview; RedLightButton.Click += OnRedLightPreview;
            MarkCrystalFrameButton.Click -= OnMarkCrystalFrame; MarkCrystalFrameButton.Click += OnMarkCrystalFrame;
            if (ReliefVm != null)
            {
                ReliefVm.PropertyChanged -= OnReliefVmPropChanged;
                ReliefVm.PropertyChanged += OnReliefVmPropChanged;
            }
                HomeButton.Click -= OnHome; HomeButton.Click += OnHome;
            SetZeroButton.Click -= OnSetZero; SetZeroButton.Click += OnSetZero;
            SetFocalButton.Click -= OnSetFocal; SetFocalButton.Click += OnSetFocal;
            GoFocalButton.Click -= OnGoFocal; GoFocalButton.Click += OnGoFocal;
            ImportStlButton.Click -= OnImportStl; ImportStlButton.Click += OnImportStl;
            ImportGrayscaleButton.Click -= OnImportGrayscale; ImportGrayscaleButton.Click += OnImportGrayscale;
            ImportPhotoButton.Click -= OnImportPhoto; ImportPhotoButton.Click += OnImportPhoto;
            ExtrudeButton.Click -= OnExtrudeArtwork; ExtrudeButton.Click += OnExtrudeArtwork;
            ScaleModelButton.Click -= OnScaleModel; ScaleModelButton.Click += OnScaleModel;
            MoveModelButton.Click -= OnMoveModel; MoveModelButton.Click += OnMoveModel;
            RotateModelButton.Click -= OnRotateModel; RotateModelButton.Click += OnRotateModel;
            MergeModelsButton.Click -= OnMergeModels; MergeModelsButton.Click += OnMergeModels;
            CenterModelInCrystalButton.Click -= OnCenterModelInCrystal;
            CenterModelInCrystalButton.Click += OnCenterModelInCrystal;
            ZAxisSetupButton.Click -= OnZAxisSetup; ZAxisSetupButton.Click += OnZAxisSetup;
            RecordSurfaceFocusButton.Click -= OnRecordSurfaceFocus; RecordSurfaceFocusButton.Click += OnRecordSurfaceFocus;
            MoveToFirstLayerButton.Click -= OnMoveToFirstLayer; MoveToFirstLayerButton.Click += OnMoveToFirstLayer;
                ReliefVm.PropertyChanged -= OnVmPropertyChanged;   // idempotent on Loaded re-fire
                ReliefVm.PropertyChanged += OnVmPropertyChanged;
                EnsureSelectionSubscription();
                // Measure runs each stage synchronously and records its milliseconds under the
                // stage's key in the log dictionary.
                stages["documentSyncMs"] = Measure(() =>
                {
                    ReliefVm.SyncWithDocument();
                });
                stages["selectionSyncMs"] = Measure(() =>
                {
                    ReliefVm.SyncWithSelection();
                    // The null-conditional chain skips the selection refresh when no interactive
                    // context, controller or selection exists.
                    TELVIBEX.Interaction.InteractiveContext.Current?.WorkspaceController?.Selection?.Update();
                });
                stages["materialUiMs"] = Measure(RefreshImportedModelUi);
                if (_objectWorkflow)
                {
                    // Written with the invariant culture and at most three decimals, so 12.5 shows
                    // as "12.5" and 3.14159 as "3.142".
                    WorkpieceHeightBox.Text = ReliefVm.WorkpieceHeightMm
                        .ToString("0.###", CultureInfo.InvariantCulture);
                    // The check boxes are seeded only on the first load, so an operator's choices
                    // survive an unload and reload.
                    if (!_wizardHasLoaded)
                    {
                        PrePosCheck.IsChecked = ReliefVm.PrePositionZ;
                        MarkAtCurrentZCheck.IsChecked = ReliefVm.MarkAtCurrentZ;
                    }
                }
                // _wizardHasLoaded is never cleared in OnUnloaded, so the focus-drive and
                // crystal-fit restore run once per instance.
                if (!_wizardHasLoaded)
                {
                    ReliefVm.RestoreFocusDriveForCurrentContext();
                    stages["crystalRestoreMs"] = Measure(RestoreCrystalFit);
                    _wizardHasLoaded = true;
                }
                stages["focusSetupMs"] = Measure(ConfigureGuideFocusMode);
                EnsureWizardDocument();
                stages["pageRestoreMs"] = Measure(UpdateWizardPage);
                // Host window key and activation handlers are re-subscribed idempotently. When the
                // host is not the current main window, the main window's activation is hooked too,
                // and that reference is kept in _hookedMain so OnUnloaded can detach it.
                _hostWindow = ResolveHostWindow();
                if (_hostWindow != null)
                {
                    _hostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
                    _hostWindow.PreviewKeyDown += OnHostPreviewKeyDown;
                    _hostWindow.Activated -= OnHostActivated;
                    _hostWindow.Activated += OnHostActivated;
                    _hostWindow.Deactivated -= OnHostDeactivated;
                    _hostWindow.Deactivated += OnHostDeactivated;
                    if (!ReferenceEquals(_hostWindow, MainWindow.Current) && MainWindow.Current != null)
                    {
                        _hookedMain = MainWindow.Current;
                        _hookedMain.Activated -= OnMainActivated;
                        _hookedMain.Activated += OnMainActivated;
                    }
                    UpdateDim();
                }
                UpdateMachiningInterlock();
                UpdateStatusVisual(StlStatusText.Text);
                _lampTimer.Start();
                // The Z refresh is started only when the view model is not in optical focus mode.
                if (!ReliefVm.IsOpticalFocus)
                    StartCc3dZRefresh();
            }
            catch (System.Exception ex)
            {
                // Failures are shown to the operator and logged rather than rethrown; the finally
                // block still runs the interlock update and timing log.
                UpdateStatusVisual(TELVIBEX.Resources.Localization.OperatorErrorText.Format(ex));
                HardwareRuntimeLog.Write("UI.25D.WizardRestoreFailed", ex.Message, exception: ex);
            }
            finally
            {
                // Only the pass that is still current clears the initializing flag; a stale pass
                // leaves it to the newer pass or to OnUnloaded.
                if (loadVersion == _wizardLoadVersion)
                {
                    _wizardInitializing = false;
                    if (IsLoaded)
                    {
                        UpdateMachiningInterlock();
                        stages["crystalFrameMs"] = Measure(RefreshCrystalFrame);
                    }
                    // Synchronous time excludes the dispatcher wait; for example, 120 ms in total
                    // with a 30 ms queue wait gives 90. If the pass failed before queueWaitMs was
                    // recorded, nothing is subtracted.
                    stages["synchronousRestoreMs"] = loadClock.ElapsedMilliseconds -
                        (stages.TryGetValue("queueWaitMs", out var queueWait) ? (long)queueWait! : 0L);
                    HardwareRuntimeLog.Write("UI.25D.WizardRestoreCompleted",
                        $"elapsedMs={loadClock.ElapsedMilliseconds}", stages);
                }
            }

            // Static local helper, so it cannot capture instance state; it returns whole elapsed
            // milliseconds.
            static long Measure(System.Action action)
            {
                var clock = Stopwatch.StartNew();
                action();
                return clock.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Increments _wizardLoadVersion so that any OnLoaded pass still awaiting the dispatcher
        /// abandons itself, and clears the initializing flag that such a pass would otherwise leave
        /// set.
        /// </summary>
        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _crystalImageEditor?.Dispose();
            _crystalImageEditor = null;
            WizardImageParameters.DataContext = null;
            ReliefVm.CancelRedLightMarkHandoff();
            _wizardLoadVersion++;
            _wizardInitializing = false;
            _zStopVersion++;
            JogUpButton.Click -= OnJogUp; JogDownButton.Click -= OnJogDown;
            HomeButton.Click -= OnHome;
            SetZeroButton.Click -= OnSetZero; SetFocalButton.Click -= OnSetFocal;
            GoFocalButton.Click -= OnGoFocal;
            ImportStlButton.Click -= OnImportStl;
            ImportGrayscaleButton.Click -= OnImportGrayscale;
            ImportPhotoButton.Click -= OnImportPhoto;
            ExtrudeButton.Click -= OnExtrudeArtwork;
            ScaleModelButton.Click -= OnScaleModel;
            MoveModelButton.Click -= OnMoveModel;
            RotateModelButton.Click -= OnRotateModel;
            MergeModelsButton.Click -= OnMergeModels;
            CenterModelInCrystalButton.Click -= OnCenterModelInCrystal;
            ZAxisSetupButton.Click -= OnZAxisSetup;
            RecordSurfaceFocusButton.Click -= OnRecordSurfaceFocus;
            MoveToFirstLayerButton.Click -= OnMoveToFirstLayer;
            FocusFinderButton.Click -= OnFocusFinder;
            RedLightButton.Click -= OnRedLightPreview;
            MarkCrystalFrameButton.Click -= OnMarkCrystalFrame;
            ReliefVm.PropertyChanged -= OnReliefVmPropChanged;
            ReliefVm.PropertyChanged -= OnVmPropertyChanged;
            // The mechanical Z position handler is removed from the instance that was recorded as
            // subscribed, not from whatever Z axis is current now.
            if (_subscribedMechanicalZ != null) _subscribedMechanicalZ.PositionMmChanged -= OnZLive;
            _subscribedMechanicalZ = null;
            if (_selectionManager != null)
            {
                _selectionManager.SelectionChanged -= OnWorkspaceSelectionChanged;
                _selectionManager = null;
            }
            _selectedArtworkBody = null;
            _selectedArtworkShape = null;
            _selectedExtrudeDepth = double.NaN;
            if (_hostWindow != null)
            {
                _hostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
                _hostWindow.Activated -= OnHostActivated;
                _hostWindow.Deactivated -= OnHostDeactivated;
                _hostWindow = null;
            }
            if (_hookedMain != null)
            {
                _hookedMain.Activated -= OnMainActivated;
                _hookedMain = null;
            }
            // The animation must be cleared before the local Opacity is set, because in WPF an
            // active animation overrides the local value.
            RootBorder.BeginAnimation(OpacityProperty, null);
            RootBorder.Opacity = 1.0;
            _lampTimer.Stop();
            TELVIBEX.Interaction.Panels.Relief.ReliefCrystalViewportPreview.Hide();
            // Errors from closing the relief window are swallowed, so the rest of unloading is
            // never interrupted.
            try { _reliefWindow?.Close(); } catch { }
        }

        /// <summary>Hook for the mode-exit flow.</summary>
        internal void RequestStopForModeExit() => OnStop(this, null);

        /// <summary>
        /// Walks up the visual tree, stopping before the Window itself. The first ancestor whose
        /// type name contains "FloatingWindow" wins at once; otherwise the nearest
        /// LayoutAnchorablePaneControl is kept, and RootBorder is the fallback when neither is
        /// found.
        /// </summary>
        FrameworkElement ResolveDimElement()
        {
            FrameworkElement? cd = null;
            for (DependencyObject? d = this; d != null && d is not System.Windows.Window; d = VisualTreeHelper.GetParent(d))
            {
                var tn = d.GetType().Name;
                // If that floating ancestor is not a FrameworkElement, the pane already found, if
                // any, is kept.
                if (tn.Contains("FloatingWindow")) { cd = d as FrameworkElement ?? cd; break; }
                if (cd == null && tn == "LayoutAnchorablePaneControl") cd = d as FrameworkElement;
            }
            return cd ?? RootBorder;
        }

        /// <summary>
        /// Returns false after showing a message when any check fails, and turns an
        /// ArgumentException from parsing into that message. Z range and mechanical Z values are
        /// written to the view model as soon as they are read, so a later failure leaves them
        /// updated. Layer, dot, hatch, speed, frequency and power values are written only after
        /// every read has succeeded.
        /// </summary>
        internal bool TryPrepareWizardMark(bool geometryPreview = false, bool forMarking = false)
        {
            // View-model syncing is skipped while the wizard is busy, so a running job's inputs
            // are not replaced.
            if (!IsWizardBusy)
            {
                if (_objectWorkflow)
                    ReliefVm.SyncWithDocument();
                ReliefVm.SyncWithSelection();
            }
            EnsureWizardDocument();
            try
            {
                if (IsCrystalWizard)
                {
                    _wizard.ConfigureCrystal(ReliefVm.GetCrystalFitSettings());
                    if (!_wizard.CanMark(WizardHasModel, IsWizardBusy))
                    {
                        UpdateWizardPage();
                        ShowWizardMessage(TELVIBEX.Resources.Localization.Tr.T("Wizard_Crystal_CompleteSteps"));
                        return false;
                    }
                }
                else
                {
                    // With batch controls, a preview or mark may pass with no model. For example,
                    // forMarking true, SupportsBatchControls true and no model passes; without
                    // batch support the same call shows the need-model message.
                    bool batchWithoutModel = (geometryPreview || forMarking) && ReliefVm.SupportsBatchControls;
                    if (IsWizardBusy || !batchWithoutModel && !WizardHasModel)
                    {
                        ShowWizardMessage(TELVIBEX.Resources.Localization.Tr.T(IsWizardBusy ? "Wizard_Busy" : "ReliefWorkspace_NeedModel"));
                        return false;
                    }
                }

                bool crystal = IsCrystalWizard;
                // The object workflow outside crystal mode stops here, so none of the parameter
                // boxes below are read.
                if (_objectWorkflow && !crystal)
                    return true;

                if (!crystal && ReliefVm.UseZRange)
                {
                    ReliefVm.ZStartMm = ReadWizardNumber(ReliefDirectZStart, false);
                    ReliefVm.ZEndMm = ReadWizardNumber(ReliefDirectZEnd, false);
                }
                if (!crystal && ReliefVm.UsesMechanicalZControls)
                {
                    if (ReliefVm.UsesMillimeterZStep)
                    {
                        double step = ReadWizardNumber(ReliefDirectZStep, false);
                        if (step < 0.0)
                            throw new System.ArgumentException(TELVIBEX.Resources.Localization.Tr.T("Wizard_InvalidNumber"));
                        ReliefVm.MechanicalZStepMm = step;
                    }
                    else
                    {
                        // Rounded and then clamped to at least 1: 2.6 becomes 3, and 0.4 rounds to
                        // 0 and becomes 1.
                        ReliefVm.MoveEveryNLayers = System.Math.Max(1, (int)System.Math.Round(ReadWizardNumber(ReliefDirectZLayers, true)));
                    }
                }

                bool crystalWorkspace = ReliefVm.IsCrystalWorkspaceActive;
                if (crystalWorkspace)
                {
                    RefreshCrystalImageEditor();
                    if (!TryCommitCrystalImageInputs())
                        return false;
                }
                // When the crystal image editor exists in the crystal workspace, layer height, and
                // in crystal mode dot pitch and duration, come from the view model rather than
                // from the wizard boxes.
                bool editorOwnsDots = crystalWorkspace && _crystalImageEditor != null;
                double layerHeight = editorOwnsDots
                    ? ReliefVm.LayerHeightMm
                    : ReadWizardNumber(crystal ? WizardCrystalLayerHeightBox : WizardReliefLayerHeightBox, true);
                if (!crystalWorkspace && ReliefVm.IsPhotoPanel && !ReliefVm.HasPhoto)
                {
                    ShowWizardMessage(TELVIBEX.Resources.Localization.Tr.T("Wizard_NeedModel"));
                    return false;
                }

                double dotPitch = ReliefVm.DotPitchMm;
                double hatch = ReliefVm.HatchMm;
                double angleInc = ReliefVm.AngleIncDeg;
                int passes = ReliefVm.PassesPerLayer;
                double dotDuration = ReliefVm.DotDurationMs;
                double refraction = ReliefVm.RefractionIndex;
                if (crystal)
                {
                    if (!editorOwnsDots)
                    {
                        dotPitch = ReadWizardNumber(WizardDotPitchBox, true);
                        dotDuration = ReadWizardNumber(WizardDotDurationBox, true);
                    }
                    refraction = ReadWizardNumber(WizardRefractionBox, true);
                    // An index of exactly 1.0 is accepted; anything lower is rejected.
                    if (refraction < 1.0)
                        throw new System.ArgumentException(TELVIBEX.Resources.Localization.Tr.T("Wizard_InvalidRefraction"));
                }
                else
                {
                    hatch = ReadWizardNumber(WizardHatchBox, true);
                    angleInc = ReadWizardNumber(WizardAngleBox, false);
                    passes = System.Math.Max(1, (int)System.Math.Round(ReadWizardNumber(WizardPassesBox, true)));
                }

                double speed = ReliefVm.SpeedMmPerS;
                double frequency = ReliefVm.FreqKHz;
                double power = ReliefVm.Power;
                // FollowPen keeps the view model's speed, frequency and power. A geometry preview
                // reads only speed, and power is read only when its field is enabled, accepted
                // within 0 to 100 inclusive.
                if (!ReliefVm.FollowPen)
                {
                    speed = ReadWizardNumber(WizardSpeedBox, true);
                    if (!geometryPreview)
                    {
                        frequency = ReadWizardNumber(WizardFrequencyBox, true);
                        if (ReliefVm.PowerFieldEnabled)
                        {
                            power = ReadWizardNumber(WizardPowerBox, false);
                            if (power < 0.0 || power > 100.0)
                                throw new System.ArgumentException(TELVIBEX.Resources.Localization.Tr.T("Wizard_InvalidPower"));
                        }
                    }
                }

                bool photo = ReliefVm.IsPhotoPanel;
                bool grayscale = ReliefVm.IsGrayscalePanel;
                // Process and panel mode are set only outside the crystal workspace and the photo
                // panel, and the grayscale panel keeps its own panel mode.
                if (!crystalWorkspace && !photo)
                {
                    ReliefVm.ProcessModeIndex = crystal ? 1 : 0;
                    if (!grayscale)
                        ReliefVm.PanelModeIndex = crystal ? 1 : 0;
                }
                ReliefVm.LayerHeightMm = layerHeight;
                if (crystal)
                {
                    ReliefVm.DotPitchMm = dotPitch;
                    ReliefVm.DotDurationMs = dotDuration;
                    ReliefVm.RefractionIndex = refraction;
                    // Outside the crystal workspace, crystal marking always uses dot surface 0 and
                    // bottom-up order.
                    if (!crystalWorkspace)
                    {
                        ReliefVm.DotSurfaceIndex = 0;
                        ReliefVm.BottomUp = true;
                    }
                }
                else
                {
                    ReliefVm.HatchMm = hatch;
                    ReliefVm.AngleIncDeg = angleInc;
                    ReliefVm.PassesPerLayer = passes;
                }
                ReliefVm.SpeedMmPerS = speed;
                // A geometry preview leaves the stored frequency and power untouched.
                if (!geometryPreview)
                {
                    ReliefVm.FreqKHz = frequency;
                    ReliefVm.Power = power;
                }
                return true;
            }
            catch (System.ArgumentException ex)
            {
                ShowWizardMessage(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The flag is set before loading, so this runs at most once per instance even when no
        /// saved settings exist. Settings come from the same key that TryCommitCrystalFit saves
        /// under.
        /// </summary>
        void RestoreCrystalFit()
        {
            if (_crystalFitRestored) return;
            _crystalFitRestored = true;
            var saved = CoreContext.Current?.LoadLocalSettings<CrystalFitSettings>(CrystalFitMemoKey);
            if (saved == null) return;
            ReliefVm.CrystalSizeXMm = saved.SizeX;
            ReliefVm.CrystalSizeYMm = saved.SizeY;
            ReliefVm.CrystalSizeZMm = saved.SizeZ;
            ReliefVm.CrystalMarginMm = saved.Margin;
            ReliefVm.AutoFitCrystal = saved.AutoFit;
            ReliefVm.RestoreOpticalFitPreference(saved.AutoFitOpticalHeight);
        }

        /// <summary>
        /// Reads the crystal boxes or the relief boxes depending on the wizard; the margin need not
        /// be positive. Nothing is copied or saved unless every read and Validate succeed, and the
        /// relief wizard shows a generic dimension message instead of the exception text.
        /// </summary>
        bool TryCommitCrystalFit()
        {
            try
            {
                var fit = new CrystalFitSettings
                {
                    SizeX = ReadCrystalDimension(IsCrystalWizard ? CrystalXBox : ReliefFitXBox, ReliefVm.CrystalSizeXMm, true),
                    SizeY = ReadCrystalDimension(IsCrystalWizard ? CrystalYBox : ReliefFitYBox, ReliefVm.CrystalSizeYMm, true),
                    SizeZ = ReadCrystalDimension(IsCrystalWizard ? CrystalZBox : ReliefFitZBox, ReliefVm.CrystalSizeZMm, true),
                    Margin = ReadCrystalDimension(IsCrystalWizard ? CrystalMarginBox : ReliefFitMarginBox, ReliefVm.CrystalMarginMm, false),
                    AutoFit = ReliefVm.AutoFitCrystal,
                    AutoFitOpticalHeight = ReliefVm.GetCrystalFitSettings().AutoFitOpticalHeight
                };
                fit.Validate();
                ReliefVm.CrystalSizeXMm = fit.SizeX;
                ReliefVm.CrystalSizeYMm = fit.SizeY;
                ReliefVm.CrystalSizeZMm = fit.SizeZ;
                ReliefVm.CrystalMarginMm = fit.Margin;
                CoreContext.Current?.SaveLocalSettings(CrystalFitMemoKey, (object)fit);
                RefreshCrystalFrame();
                return true;
            }
            catch (System.ArgumentException ex)
            {
                ShowWizardMessage(IsCrystalWizard ? ex.Message : TELVIBEX.Resources.Localization.Tr.T("Wizard_Relief_InvalidDimensions"));
                return false;
            }
        }

        /// <summary>Keeps the stored value when the box still shows its rounded text.</summary>
        static double ReadCrystalDimension(TextBox box, double current, bool positive)
        {
            // Returns the stored value when the box still shows it rounded in either culture. For
            // example, 12.345 displays as "12.35"; an unedited box returns 12.345, not 12.35. A
            // non-finite current value, or a non-positive one where positive is required, is
            // always parsed again.
            string text = box.Text.Trim();
            if (double.IsFinite(current) && (!positive || current > 0.0)
                && (text == current.ToString("0.##", CultureInfo.CurrentCulture)
                    || text == current.ToString("0.##", CultureInfo.InvariantCulture)))
                return current;
            return ReadWizardNumber(box, positive);
        }

        /// <summary>
        /// The auto-fit choice comes from the view model in the crystal wizard and from the check
        /// box otherwise. The busy flag and interlock wrap the call, only ArgumentException is
        /// turned into a message, and any other exception reaches the awaiting caller.
        /// </summary>
        async Task FitImportedWizardModelAsync()
        {
            bool autoFit = IsCrystalWizard
                ? ReliefVm.AutoFitCrystal
                : ReliefAutoFitImportCheckBox.IsChecked == true;
            if (!autoFit) return;
            _wizardGeometryBusy = true;
            UpdateMachiningInterlock();
            try
            {
                await ReliefVm.CenterSelectedCrystalAsync(true);
            }
            catch (System.ArgumentException ex)
            {
                ShowWizardMessage(ex.Message);
            }
            finally
            {
                _wizardGeometryBusy = false;
                UpdateMachiningInterlock();
            }
        }

        /// <summary>
        /// The fit boxes are committed first, so centering uses validated, saved dimensions. The
        /// imported-model UI is refreshed only after centering succeeds, and the busy flag is
        /// cleared on every path.
        /// </summary>
        async void OnCenterModelInCrystal(object sender, RoutedEventArgs e)
        {
            if (IsWizardBusy || !TryCommitCrystalFit()) return;
            _wizardGeometryBusy = true;
            UpdateMachiningInterlock();
            try
            {
                await ReliefVm.CenterSelectedCrystalAsync(false);
                RefreshImportedModelUi();
            }
            catch (System.ArgumentException ex)
            {
                ShowWizardMessage(ex.Message);
            }
            finally
            {
                _wizardGeometryBusy = false;
                UpdateMachiningInterlock();
            }
        }
    }
}
