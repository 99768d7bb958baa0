/*
 * Drives the wizard side of the 3D machining control: hotkeys, the crystal image parameter panel,
 * optical focus actions, mechanical Z surface-focus moves and page switching. Hotkeys and buttons
 * end up in the same handlers, which check IsWizardBusy and the optical or mechanical Z mode
 * before acting. Optical actions run through RunOpticalAction, which commits the related text box,
 * awaits the view-model call and refreshes the machining interlock. Mechanical Z moves set
 * _wizardZMoving around the await and compare _zStopVersion afterwards so that stale results are
 * dropped. EnsureWizardDocument resets the wizard state whenever the interactive document changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class ThreeDMachiningControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds the editor bound to WizardImageParameters; it is disposed whenever it is replaced
        /// or cleared.
        /// </summary>
        private TELVIBEX.Interaction.Panels.Relief.CrystalImageParameterEditor? _crystalImageEditor;
        internal TELVIBEX.Interaction.Panels.Relief.CrystalImageParameterEditor? CrystalImageEditor => _crystalImageEditor;
        /// <summary>
        /// Re-entrancy guard while the calibration dialog is open; ProcessOpticalCalibrationRequest
        /// also checks it so a queued request cannot open a second dialog.
        /// </summary>
        private bool _openingOpticalCalibration;
        private enum ReliefWorkspacePage { Parameters, Model, Motion }
        /// <summary>
        /// Outside the object workflow this never holds Model, because ShowReliefPage maps Model to
        /// Parameters there.
        /// </summary>
        private ReliefWorkspacePage _reliefPage = ReliefWorkspacePage.Parameters;
        /// <summary>
        /// Document reference last seen by EnsureWizardDocument; compared by reference to detect a
        /// document switch.
        /// </summary>
        private object? _wizardDocument;
        private bool _wizardHasLoaded;
        private bool _wizardDocumentInitialized;
        private bool _wizardModeChanging;
        private bool _wizardGeometryBusy;
        private bool _wizardZMoving;
        private bool _layerCommitStarting;
        private Task<bool>? _lastHandledLayerEdit;
        private const string CrystalFitMemoKey = "ReliefCrystalFit";
        private bool _crystalFitRestored;
        private System.Windows.Window? _reliefWindow;
        private System.Windows.Window? _hostWindow;
        private System.Windows.Window? _hookedMain;
        private readonly DispatcherTimer _lampTimer;
        private bool _homing;
        private bool _zReadBusy;
        private DateTime _nextZRead;
        /// <summary>
        /// Read before an await and compared after it; if the value has changed in between, the Z
        /// read result is discarded.
        /// </summary>
        private int _zStopVersion;
        private SelectionManager? _selectionManager;
        private Body? _selectedArtworkBody;
        private Shape? _selectedArtworkShape;
        private const int HomeInputBit = 0;
        private const int NegativeLimitInputBit = 1;
        private const int PositiveLimitInputBit = 2;
        private ReliefZAxisDriver? _subscribedMechanicalZ;
        private ReliefZAxisDriver? _mechanicalMemoDriver;
        private readonly bool _objectWorkflow;
        private bool _wizardInitializing;
        private int _wizardLoadVersion;
        private FrameworkElement? _dimTarget;
        private bool _keyJogBusy;
        private const string FocalMemoKey = "ReliefFocalMemo";

        internal bool IsWizardInitializing => _wizardInitializing;

        internal void RefreshCrystalImageEditor()
        {
            // The image editor applies only when the crystal workspace is active and holds exactly
            // one body. That body's shape must be an ImageGeneratedShape in bitmap or point-cloud
            // mode, or the body must carry a PhotoEngravingComponent.
            var crystalBodies = ReliefVm.CrystalArtworkBodies();
            Body? image = ReliefVm.IsCrystalWorkspaceActive &&
                    crystalBodies.Count == 1 && crystalBodies[0].Shape is ImageGeneratedShape imageShape &&
                    (imageShape.IsBitmapMode || imageShape.IsPointCloudMode ||
                     crystalBodies[0].FindComponent<PhotoEngravingComponent>(false) is not null)
                ? crystalBodies[0]
                : null;
            // The editor is rebuilt only when none exists or it does not match the body, so
            // reselecting the same image keeps its editor. The old editor is disposed before the
            // new one is bound.
            if (image is { } && (_crystalImageEditor is null || !_crystalImageEditor.Matches(image)))
            {
                _crystalImageEditor?.Dispose();
                _crystalImageEditor = new TELVIBEX.Interaction.Panels.Relief.CrystalImageParameterEditor(image);
                WizardImageParameters.DataContext = _crystalImageEditor;
            }
            else if (image is null && _crystalImageEditor is not null)
            {
                // No qualifying image: release the editor and unbind the panel so it cannot keep
                // showing the previous body.
                _crystalImageEditor.Dispose(); _crystalImageEditor = null;
                WizardImageParameters.DataContext = null;
            }
            // The image panel and the model point panel are mutually exclusive: exactly one of
            // them is visible.
            WizardImageParameters.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
            WizardModelPointParameters.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
            // Hint precedence: the image hint comes first, then the point-source warning, then the
            // relief or crystal hint for the current mode.
            ParametersHintText.Text = image is not null ? Tr.T("Wizard_ImageParameterHint")
                : ReliefVm.HasLoadedPointCloudSource ? Tr.T("Relief_PointSourceRequiresPointMode")
                : WizardModeText("Wizard_Relief_ParametersHint", "Wizard_Crystal_ParametersHint");
            // Size is shown with up to three decimals, e.g. 12.5 × 40 mm.
            if (image is not null)
                ModelSizeText.Text = $"{((ImageGeneratedShape)image.Shape).PhysicalWidth:0.###} × {((ImageGeneratedShape)image.Shape).PhysicalHeight:0.###} mm";
        }
        /// <summary>
        /// Depth-first walk of the visual tree that stops at the first element with a validation
        /// error; returns true if the root or any descendant has one.
        /// </summary>
        private static bool HasInputErrors(DependencyObject root)
        {
            if (Validation.GetHasError(root)) return true;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                if (HasInputErrors(VisualTreeHelper.GetChild(root, i)))
                    return true;
            return false;
        }

        private bool TryCommitCrystalImageInputs()
        {
            // With no image editor there is nothing to commit, so the inputs count as valid.
            if (_crystalImageEditor is null) return true;
            // Pushes every visible text box's text into its binding so that the error check below
            // sees what is typed. Hidden boxes are skipped, but their children are still walked.
            void CommitTextInputs(DependencyObject node)
            {
                if (node is TextBox input && input.IsVisible)
                    input.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                    CommitTextInputs(VisualTreeHelper.GetChild(node, i));
            }
            CommitTextInputs(WizardImageParameters);
            if (!HasInputErrors(WizardImageParameters)) return true;
            // On any error the operator gets a single generic invalid-number message and the
            // caller must not proceed.
            ShowWizardMessage(Tr.T("Wizard_InvalidNumber"));
            return false;
        }

        internal bool TryHandleModeHotkey(Key key, IDisposable? routedLaunchLease = null, bool centerPreviewOnEscape = true)
        {
            // Returns false only when the control is hidden outside the object workflow, or for an
            // unmapped key, so the caller can route the key elsewhere.
            if (!_objectWorkflow && !IsVisible) return false;
            // The code is chosen before the try so that the catch can log it. Escape and any other
            // key fall back to the 2599 code.
            string errorCode = key switch
            {
                Key.F1 => "TELVIBEX-2501",
                Key.F2 => "TELVIBEX-2502",
                Key.F3 => "TELVIBEX-2503",
                _ => "TELVIBEX-2599",
            };
            try
            {
                switch (key)
                {
                    case Key.F1:
                        // In the object workflow the view model is synced with the document and
                        // selection first, except while the wizard is busy or a red-light mark
                        // handoff is pending.
                        if (_objectWorkflow && !IsWizardBusy && !ReliefVm.IsRedLightMarkHandoffPending)
                        {
                            ReliefVm.SyncWithDocument();
                            ReliefVm.SyncWithSelection();
                        }
                        OnRedLightPreview(this, null!);
                        break;
                    // F2 toggles: it stops a running mark, otherwise it starts one and passes the
                    // launch lease on.
                    case Key.F2: if (ReliefVm.IsMarking) OnStop(this, null!); else StartMark(routedLaunchLease); break;
                    case Key.Escape: StopOperations(centerPreviewOnEscape); break;
                    case Key.F3: OnReliefSettings(this, null!); break;
                    default: return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged, shown in the status line and published as error feedback.
                // The method still returns true so the key counts as handled.
                HardwareRuntimeLog.Write("UI.25D.HotkeyFailed", ex.Message,
                    new Dictionary<string, object?> { ["key"] = key, ["errorCode"] = errorCode }, ex);
                UpdateStatusVisual(string.Format(Tr.T("ThreeD_Status_HotkeyFailed"), errorCode));
                MarkingOperationFeedback.Publish(OperatorErrorText.Format(ex), isError: true);
                return true;
            }
        }

        internal bool TryHandleModePreview()
        {
            // Past the visibility gate this always returns true, even when the preview did not
            // run.
            if (!_objectWorkflow && !IsVisible) return false;
            try
            {
                // The preview runs only if wizard preparation succeeds. In the object workflow a
                // failed preparation republishes the current status text as an error.
                if (TryPrepareWizardMark(geometryPreview: true, forMarking: false)) OnPreview(this, null!);
                else if (_objectWorkflow) MarkingOperationFeedback.Publish(StlStatusText.Text, isError: true);
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write("UI.25D.PreviewFailed", ex.Message,
                    new Dictionary<string, object?> { ["errorCode"] = "TELVIBEX-2505" }, ex);
                UpdateStatusVisual(string.Format(Tr.T("ThreeD_Status_HotkeyFailed"), "TELVIBEX-2505"));
            }
            return true;
        }

        internal bool TryStopModeRedLight()
        {
            if (!_objectWorkflow && !IsVisible) return false;
            // Calls the same handler F1 uses, but only while a preview is running, so this method
            // never starts one.
            if (ReliefVm.IsRedLightPreviewing) OnRedLightPreview(this, null!);
            return true;
        }
        private void OnK9Reference(object sender, RoutedEventArgs e)
        {
            if (IsWizardBusy) return;
            // Ignored while the wizard is busy; otherwise it overwrites the refraction index with
            // a fixed reference value.
            ReliefVm.RefractionIndex = 1.538178;
        }

        internal bool CommitOpticalInput(TextBox input)
        {
            // The text is pushed to the source first, so the validation check reflects the typed
            // value.
            input.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (Validation.GetHasError(input))
            {
                // The message names the step or the height depending on which box failed; any box
                // other than the step box counts as height.
                UpdateStatusVisual(OpticalFocusText.T(input == OpticalStepBox ? "InvalidStep" : "InvalidHeight"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only in optical focus mode outside the crystal wizard, and only for the height and
        /// step boxes.
        /// </summary>
        internal bool IsAutomaticOpticalDraft(DependencyObject element) => ReliefVm.IsOpticalFocus && !IsCrystalWizard &&
            (element == OpticalHeightBox || element == OpticalStepBox);

        private async Task RunOpticalAction(TextBox? input, Func<Task> action)
        {
            // A null input skips the commit, as OnMoveToFirstLayer does. An invalid input aborts
            // before the action runs.
            if (IsWizardBusy || !ReliefVm.IsOpticalFocus) return;
            if (input is not null && !CommitOpticalInput(input)) return;
            // Errors become status text, and the interlock is refreshed whether the action
            // succeeded or not. ConfigureAwait(true) keeps these UI updates on the dispatcher
            // thread.
            try { await action().ConfigureAwait(true); }
            catch (Exception ex) { UpdateStatusVisual(OperatorErrorText.Format(ex)); }
            finally { UpdateMachiningInterlock(); }
        }

        private async void OnApplyOpticalHeight(object sender, RoutedEventArgs e)
        {
            await RunOpticalAction(OpticalHeightBox, () => ReliefVm.ApplyOpticalHeightAsync()).ConfigureAwait(true);
        }

        private async void OnOpticalUp(object sender, RoutedEventArgs e)
        {
            // One jog step up (+1) or down (-1); the step size comes from OpticalStepBox, which is
            // committed first.
            await RunOpticalAction(OpticalStepBox, () => ReliefVm.JogOpticalAsync(1)).ConfigureAwait(true);
        }

        private async void OnOpticalDown(object sender, RoutedEventArgs e)
        {
            await RunOpticalAction(OpticalStepBox, () => ReliefVm.JogOpticalAsync(-1)).ConfigureAwait(true);
        }
        private void OnUseOpticalReference(object sender, RoutedEventArgs e)
        {
            if (IsWizardBusy || !ReliefVm.IsOpticalFocus) return;
            try
            {
                // A missing optical runtime is turned into an exception so that the catch below
                // reports it.
                var snapshot = ReliefOpticalFocusHost.Current?.Inspect()
                    ?? throw new InvalidOperationException(OpticalFocusText.T("RuntimeUnavailable"));
                ReliefVm.OpticalTargetHeightMm = snapshot.ReferenceZMm;
            }
            catch (Exception ex) { UpdateStatusVisual(OperatorErrorText.Format(ex)); }
        }
        private async void OnRecordOpticalSurface(object sender, RoutedEventArgs e)
        {
            if (IsWizardBusy || !ReliefVm.IsOpticalFocus) return;
            try
            {
                // The model adjustment runs only when the surface was recorded and auto-fit is on.
                // Navigation is refreshed afterwards even if an error occurred.
                if (ReliefVm.RecordOpticalSurfaceFocus() && ReliefVm.AutoFitOpticalHeight)
                    await ReliefVm.ApplyOpticalModelAdjustmentAsync().ConfigureAwait(true);
            }
            catch (Exception ex) { UpdateStatusVisual(OperatorErrorText.Format(ex)); }
            UpdateWizardNavigation();
        }
        private async void OnOpticalModelChoice(object sender, RoutedEventArgs e)
        {
            if (IsWizardBusy || !ReliefVm.IsOpticalFocus) return;
            try { await ReliefVm.ApplyOpticalModelAdjustmentAsync().ConfigureAwait(true); }
            catch (Exception ex) { UpdateStatusVisual(OperatorErrorText.Format(ex)); }
            finally { UpdateMachiningInterlock(); }
        }
        private void OnKeepOpticalSizeAndReview(object sender, RoutedEventArgs e)
        {
            if (IsWizardBusy || !ReliefVm.IsOpticalFocus) return;
            // Auto-fit is switched off before surface focus opens, so the model keeps its size.
            ReliefVm.AutoFitOpticalHeight = false;
            OnOpenSurfaceFocus(sender, e);
        }
        private void ProcessOpticalCalibrationRequest()
        {
            // Acts only when the control is loaded, visible and idle, no dialog is opening and the
            // launch gate is free.
            if (!IsLoaded || !IsVisible || IsWizardBusy || _openingOpticalCalibration ||
                LaserOperationLaunchGate.IsHeld || !ReliefVm.HasOpticalCalibrationRequest) return;
            // The request is taken before the remaining mode checks, so a request that fails them
            // is consumed and dropped rather than retried.
            if (!ReliefVm.TryTakeOpticalCalibrationRequest() || !ReliefVm.IsOpticalFocus ||
                !ReliefVm.KeepOpticalModelSize || !ReliefVm.HasOpticalModelRangeIssue) return;
            OnOpticalHeightCalibration(this, new RoutedEventArgs());
        }

        private void OnOpticalHeightCalibration(object sender, RoutedEventArgs e)
        {
            if (IsWizardBusy || !ReliefVm.IsOpticalFocus || _openingOpticalCalibration) return;
            _openingOpticalCalibration = true;
            // Consumes any pending request so ProcessOpticalCalibrationRequest does not reopen the
            // dialog afterwards.
            ReliefVm.TryTakeOpticalCalibrationRequest();
            bool accepted = false;
            try
            {
                var dialog = new ConfigParametersDialog(ConfigParametersDialog.Tab.Calibration)
                { Owner = System.Windows.Window.GetWindow(this) };
                RoutedEventHandler? ready = null;
                // The handler detaches itself, so the calibration page opens once, after the
                // dialog has loaded.
                ready = (_, _) =>
                {
                    dialog.Loaded -= ready;
                    dialog.OpenOpticalHeightCalibration();
                };
                dialog.Loaded += ready;
                accepted = dialog.ShowDialog() == true;
            }
            catch (Exception ex) { UpdateStatusVisual(OperatorErrorText.Format(ex)); }
            finally
            {
                // Runs even if the dialog threw. Surface validity is refreshed, and only an
                // accepted dialog moves on to surface focus.
                _openingOpticalCalibration = false;
                ReliefVm.RefreshOpticalSurfaceValidity();
                if (accepted) OnOpenSurfaceFocus(this, new RoutedEventArgs());
                UpdateWizardNavigation();
            }
        }
        private void OnOpticalLensSettings(object sender, RoutedEventArgs e)
        {
            if (IsWizardBusy || !ReliefVm.IsOpticalFocus) return;
            var dialog = new ConfigParametersDialog(ConfigParametersDialog.Tab.Calibration)
                { Owner = System.Windows.Window.GetWindow(this) };
            // The dialog result is ignored; validity and navigation are refreshed in every case.
            dialog.ShowDialog();
            ReliefVm.RefreshOpticalSurfaceValidity();
            UpdateWizardNavigation();
        }
        private async void OnRecordSurfaceFocus(object sender, RoutedEventArgs e)
        {
            if (IsWizardBusy || RejectDuringMarking(Tr.T("ThreeD_Action_RecordSurfaceFocus"))) return;
            if (!Z.Config.Cc3dMechanicalZEnabled) { UpdateStatusVisual(AxisSettingsText.T("ZNotEnabled")); return; }
            // Waits for any pending Z read. Busy and loaded are checked again afterwards because
            // state may have changed during the await.
            if (!await FinishPendingZReadAsync().ConfigureAwait(true)) return;
            if (IsWizardBusy || !IsLoaded) return;
            int stopVersion = _zStopVersion;
            _wizardZMoving = true; UpdateMachiningInterlock();
            try
            {
                double observed = await Z.RefreshPositionAsync(CancellationToken.None).ConfigureAwait(true);
                // A changed stop version or an unloaded control silently discards the reading.
                if (stopVersion != _zStopVersion || !IsLoaded) return;
                // NaN or infinity means the position could not be read, and it is reported through
                // the catch.
                if (!double.IsFinite(observed)) throw new InvalidOperationException(AxisSettingsText.T("ZNotRead"));
                ReliefVm.RecordSurfaceFocus();
            }
            catch (Exception ex) { UpdateStatusVisual(ex.Message); }
            finally
            {
                // Clears the move flag before refreshing the readout and the interlock, so that
                // both see the axis as idle.
                _wizardZMoving = false;
                UpdateZReadout();
                UpdateMachiningInterlock();
            }
        }
        private async void OnMoveToFirstLayer(object sender, RoutedEventArgs e)
        {
            if (IsWizardBusy || RejectDuringMarking(Tr.T("ThreeD_Action_MoveToFirstLayer"))) return;
            // Optical focus positions the first layer through RunOpticalAction, while mechanical Z
            // uses the surface-focus move below.
            if (ReliefVm.IsOpticalFocus)
            {
                if (!TryPrepareWizardMark(geometryPreview: false)) return;
                await RunOpticalAction(null, async () => await ReliefVm.PrepareAndPositionOpticalFirstLayerAsync()).ConfigureAwait(true);
                return;
            }
            if (!Z.Config.Cc3dMechanicalZEnabled) { UpdateStatusVisual(AxisSettingsText.T("ZNotEnabled")); return; }
            MoveToFirstLayerButton.Focus();
            if (!TryPrepareWizardMark(geometryPreview: false) || !await FinishPendingZReadAsync().ConfigureAwait(true)) return;
            if (IsWizardBusy || !IsLoaded) return;
            // Checkbox states are copied into the view model before the move, which reads them.
            ReliefVm.PrePositionZ = PrePosCheck.IsChecked == true;
            ReliefVm.MarkAtCurrentZ = MarkAtCurrentZCheck.IsChecked == true;
            _wizardZMoving = true; UpdateMachiningInterlock();
            try
            {
                // ConfirmSurfaceFocusMove is passed as the confirmation callback the move uses to
                // ask the operator.
                await ReliefVm.MoveZFromSurfaceToFirstLayerAsync(ConfirmSurfaceFocusMove).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                UpdateStatusVisual(ex.Message);
                HardwareRuntimeLog.Write("UI.25D.SurfaceFocusMoveFailed", ex.Message, null, ex);
            }
            finally
            {
                _wizardZMoving = false;
                UpdateZReadout();
                UpdateMachiningInterlock();
            }
        }
        private bool ConfirmSurfaceFocusMove(CrystalSurfaceFocusMovePreview preview)
        {
            var owner = System.Windows.Window.GetWindow(this);
            // Warning with Yes/No and No as default; the overload without an owner is used when
            // the control is not in a window. Only Yes returns true.
            return (owner is null
                ? System.Windows.MessageBox.Show(preview.Message, preview.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                : System.Windows.MessageBox.Show(owner, preview.Message, preview.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)) == MessageBoxResult.Yes;
        }
        private void RefreshCrystalFrame() => ReliefCrystalViewportPreview.Hide();
        private void OnReliefParametersPage(object sender, RoutedEventArgs e) => ShowReliefPage(ReliefWorkspacePage.Parameters);
        private void OnReliefModelPage(object sender, RoutedEventArgs e) => ShowReliefPage(ReliefWorkspacePage.Model);
        private void OnReliefMotionPage(object sender, RoutedEventArgs e) => ShowReliefPage(ReliefWorkspacePage.Motion);
        private void OnDirectReliefMode(object sender, RoutedEventArgs e) => ReliefVm.Relief = sender == ReliefDirectPositive;
        internal bool CanOpenReliefSettings => !IsCrystalWizard;
        internal void ShowObjectWorkflowTool(bool modelTools) => ShowReliefPage(modelTools ? ReliefWorkspacePage.Model : ReliefWorkspacePage.Motion);

        private void ShowReliefPage(ReliefWorkspacePage page)
        {
            // The Model page is reserved for the object workflow; elsewhere a request for Model
            // shows Parameters.
            _reliefPage = !_objectWorkflow && page == ReliefWorkspacePage.Model ? ReliefWorkspacePage.Parameters : page;
            UpdateWizardPage();
            SetupScroll.ScrollToTop();
        }

        private void EnsureWizardDocument()
        {
            object? document = TELVIBEX.Interaction.InteractiveContext.Current?.Document;
            // The first call only records the current document, which may be null, and does not
            // reset anything.
            if (!_wizardDocumentInitialized) { _wizardDocument = document; _wizardDocumentInitialized = true; return; }
            // Compared by reference, so switching to another document or to no document resets the
            // wizard state. The page returns to Parameters except in the object workflow.
            if (_wizardDocument != document)
            {
                _wizard = new ReliefWizardState();
                if (!_objectWorkflow) _reliefPage = ReliefWorkspacePage.Parameters;
                _wizardDocument = document;
                RefreshCrystalFrame();
                UpdateWizardPage();
                SetupScroll.ScrollToTop();
            }
        }
    }
}
