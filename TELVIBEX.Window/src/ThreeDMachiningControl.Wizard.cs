/*
 * Drives the machining panel's setup wizard, which has two layouts: a page-based relief layout and
 * a four-step crystal layout whose current step is held in _wizard. Button handlers and
 * AdvanceWizard change either that step state or the view model's mode indexes, then call
 * UpdateWizardPage. UpdateWizardPage reshapes the cards and header, then calls
 * UpdateWizardNavigation, which recomputes enabled and visible flags from IsWizardBusy and the
 * view model. In the crystal layout, advancing commits the crystal fit on the first step and
 * validates the focal plane box on the focus step before asking the state to move on. A bad number
 * surfaces as an ArgumentException that becomes a status message. Layer heights are remembered per
 * mode, so switching modes restores the earlier value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class ThreeDMachiningControl
{
    internal ReliefWizardState WizardState => _wizard;

    /// <summary>
    /// Combines the control's own long-running flags with every busy flag the view model exposes
    /// here; each wizard guard and every enable flag in UpdateWizardNavigation reads this one
    /// value.
    /// </summary>
    internal bool IsWizardBusy => _wizardInitializing || ReliefVm.IsMarking || ReliefVm.IsModelOperationBusy || ReliefVm.IsPreviewing ||
        ReliefVm.IsFocusFinding || ReliefVm.IsRedLightPreviewing || _homing || _wizardZMoving || _wizardGeometryBusy ||
        ReliefVm.IsSurfaceFocusMoving || ReliefVm.IsOpticalFocusBusy || ReliefVm.IsOpticalModelChoiceBusy;
    /// <summary>
    /// Checks are tried in order and the first match wins. The crystal workspace counts only its
    /// artwork bodies, a photo panel needs a photo, and a non-crystal layout accepts a selected
    /// slice. Loaded triangles or a point cloud count only if their linked body is still in the
    /// current document. Otherwise any selected solid body is enough. A null context, document or
    /// selection makes the comparisons false.
    /// </summary>
    private bool WizardHasModel
    {
        get
        {
            if (ReliefVm.IsCrystalWorkspaceActive)
                return ReliefVm.CrystalArtworkBodies().Count > 0;
            if (ReliefVm.IsPhotoPanel && ReliefVm.HasPhoto)
                return true;
            if (!IsCrystalWizard && ReliefVm.HasSelectedSlice)
                return true;
            var context = InteractiveContext.Current;
            if ((ReliefVm.HasLoadedTriangles || ReliefVm.HasLoadedPointCloudSource) &&
                ReliefVm.LinkedBody != null &&
                context?.Document?.OfType<Core.Topology.Body>().Any(body => ReferenceEquals(body, ReliefVm.LinkedBody)) == true)
            {
                return true;
            }
            return context?.WorkspaceController?.Selection?.SelectedEntities.OfType<Core.Topology.Body>()
                .Any(body => body.Shape?.ShapeType == Core.Shapes.ShapeType.Solid) == true;
        }
    }
    internal void ShowWizardMessage(string message) => UpdateStatusVisual(message);

    private void InitializeWizard()
    {
        // Home and set-zero are hidden in wizard mode.
        HomeButton.Visibility = SetZeroButton.Visibility = Visibility.Collapsed;
        UpdateWizardPage();
    }

    /// <summary>
    /// A dot panel uses the stepped crystal layout even when the crystal workspace is not active.
    /// </summary>
    private bool IsCrystalWizard => ReliefVm.IsCrystalWorkspaceActive || ReliefVm.IsDotPanel;

    /// <summary>
    /// With reset, all step progress is replaced by a fresh state and the status line is cleared
    /// before the page is rebuilt.
    /// </summary>
    internal void ShowCrystalWorkflow(bool reset)
    {
        EnsureWizardDocument();
        if (reset)
        {
            _wizard = new ReliefWizardState();
            ShowWizardMessage(string.Empty);
        }
        UpdateWizardPage();
    }

    /// <summary>
    /// Picks the crystal or relief resource key according to the current layout and returns its
    /// translation.
    /// </summary>
    private string WizardModeText(string reliefKey, string crystalKey) => Tr.T(IsCrystalWizard ? crystalKey : reliefKey);

    /// <summary>
    /// Mode 0 is relief; SetWizardProcessMode treats mode 1 as crystal.
    /// </summary>
    private void OnWizardReliefMode(object sender, RoutedEventArgs e) => SetWizardProcessMode(0);

    private void OnWizardCrystalMode(object sender, RoutedEventArgs e) => SetWizardProcessMode(1);

    /// <summary>
    /// Jumps straight to the focus step. If the crystal fit cannot be committed, the wizard is
    /// rewound to the crystal step so the user can correct it.
    /// </summary>
    private void OnOpenSurfaceFocus(object sender, RoutedEventArgs e)
    {
        if (IsWizardBusy)
        {
            ShowWizardMessage(Tr.T("Wizard_Busy"));
            return;
        }
        EnsureWizardDocument();
        if (!TryCommitCrystalFit())
        {
            // Steps back one at a time until the state is no later than the crystal step.
            while (_wizard.Step > ReliefWizardStep.Crystal)
                _wizard.Back(false);
            UpdateWizardPage();
            return;
        }
        // On success it switches to crystal mode, pushes the fit settings into the state, and
        // rewinds to the focus step. If the state was still at the crystal step, it makes one
        // attempt to advance and ignores any refusal reason.
        SetWizardProcessMode(1);
        _wizard.ConfigureCrystal(ReliefVm.GetCrystalFitSettings());
        while (_wizard.Step > ReliefWizardStep.Focus)
            _wizard.Back(false);
        if (_wizard.Step == ReliefWizardStep.Crystal)
            _wizard.Advance(false, WizardHasModel, false, out _);
        ShowWizardMessage(string.Empty);
        UpdateWizardPage();
    }

    private void SetWizardProcessMode(int mode)
    {
        // Ignored while busy, or when both the panel and process indexes already equal the
        // requested mode. A mismatched pair is therefore resynchronised.
        if (IsWizardBusy || (mode == ReliefVm.ProcessModeIndex && mode == ReliefVm.PanelModeIndex))
            return;
        // Stores the current layer height in the slot of the mode being left. For example,
        // switching from crystal at 0.05 mm to relief saves 0.05 for crystal and loads the relief
        // value.
        if (ReliefVm.ProcessModeIndex == 1) _crystalWizardLayerHeight = ReliefVm.LayerHeightMm;
        else _reliefWizardLayerHeight = ReliefVm.LayerHeightMm;
        // The flag is raised around the view-model assignments and cleared in finally even if a
        // setter throws.
        _wizardModeChanging = true;
        try
        {
            ReliefVm.PanelModeIndex = mode;
            ReliefVm.ProcessModeIndex = mode;
            ReliefVm.LayerHeightMm = mode == 1 ? _crystalWizardLayerHeight : _reliefWizardLayerHeight;
            // Relief mode always forces BottomUp off; crystal mode keeps whatever value it had.
            if (mode == 0) ReliefVm.BottomUp = false;
        }
        finally { _wizardModeChanging = false; }
        ShowWizardMessage("");
        UpdateWizardPage();
    }

    private void UpdateWizardModeVisuals()
    {
        // Gives the selected mode button a darker background and semibold text. New brushes are
        // created on each refresh.
        void SetModeButton(Button button, bool selected)
        {
            button.Background = new SolidColorBrush(selected ? Color.FromRgb(218, 218, 218) : Color.FromRgb(241, 241, 241));
            button.Foreground = new SolidColorBrush(Color.FromRgb(40, 40, 40));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(172, 172, 172));
            button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }
        var crystal = IsCrystalWizard;
        SetModeButton(WizardReliefModeButton, !crystal);
        SetModeButton(WizardCrystalModeButton, crystal);
        CrystalHintText.Text = WizardModeText("Wizard_Relief_WorkpieceHint", "Wizard_Crystal_WorkpieceHint");
        AutoFitCheckBox.Content = WizardModeText("Wizard_Relief_AutoFit", "Wizard_Crystal_AutoFit");
        // In the crystal layout, the hint depends on whether optical or external focus is in use.
        FocusHintText.Text = crystal
            ? OpticalFocusText.T(ReliefVm.IsOpticalFocus ? "OpticalHint" : "ExternalHint")
            : Tr.T("ReliefWorkspace_MotionHint");
        // These three controls depend on the crystal workspace, not on IsCrystalWizard, so they
        // stay visible on a dot panel.
        FocusDriveSelector.Visibility = ReliefVm.IsCrystalWorkspaceActive ? Visibility.Collapsed : Visibility.Visible;
        ImportGrayscaleButton.Visibility = ReliefVm.IsCrystalWorkspaceActive ? Visibility.Collapsed : Visibility.Visible;
        WizardMoreParametersButton.Visibility = ReliefVm.IsCrystalWorkspaceActive ? Visibility.Collapsed : Visibility.Visible;
        RecordOpticalSurfaceButton.Visibility = crystal ? Visibility.Visible : Visibility.Collapsed;
        SurfaceFocusPanel.Visibility = crystal ? Visibility.Visible : Visibility.Collapsed;
        WizardSurfaceFocusEntry.Visibility = Visibility.Collapsed;
        ModelHintText.Text = WizardModeText("Wizard_Relief_ModelHint", "Wizard_Crystal_ModelHint");
        ModelHintText.Visibility = crystal ? Visibility.Visible : Visibility.Collapsed;
        // A loaded point-cloud source replaces the normal parameters hint with a point-mode
        // requirement.
        ParametersHintText.Text = ReliefVm.HasLoadedPointCloudSource
            ? Tr.T("Relief_PointSourceRequiresPointMode")
            : WizardModeText("Wizard_Relief_ParametersHint", "Wizard_Crystal_ParametersHint");
        WizardReliefParameters.Visibility = crystal ? Visibility.Collapsed : Visibility.Visible;
        WizardCrystalParameters.Visibility = crystal ? Visibility.Visible : Visibility.Collapsed;
        CenterModelInCrystalButton.Visibility = crystal ? Visibility.Visible : Visibility.Collapsed;
        WizardMoreParametersButton.Content = WizardModeText("Wizard_Relief_MoreParameters", "Wizard_Crystal_MoreParameters");
        GuidePreviewButton.Content = WizardModeText("Wizard_Relief_Preview", "Wizard_Crystal_Preview");
    }

    private void UpdateWizardPage()
    {
        UpdateWizardModeVisuals();
        ReliefPageNavigation.Visibility = IsCrystalWizard || _objectWorkflow ? Visibility.Collapsed : Visibility.Visible;
        WizardStepTitleText.Visibility = IsCrystalWizard ? Visibility.Visible : Visibility.Collapsed;
        WizardHeader.Padding = new Thickness(IsCrystalWizard ? 10 : 0);
        WizardHeader.BorderThickness = new Thickness(IsCrystalWizard ? 1 : 0);
        WizardHeader.Margin = new Thickness(0, 0, 0, IsCrystalWizard ? 8 : 0);
        WizardHeader.Background = IsCrystalWizard ? System.Windows.Media.Brushes.WhiteSmoke : System.Windows.Media.Brushes.Transparent;
        WizardBackButton.Visibility = IsCrystalWizard ? Visibility.Visible : Visibility.Collapsed;
        WizardReviewBorder.Visibility = IsCrystalWizard ? Visibility.Visible : Visibility.Collapsed;
        ParametersHintText.Visibility = IsCrystalWizard ? Visibility.Visible : Visibility.Collapsed;
        ParametersOpticalFitSummary.Visibility = IsCrystalWizard ? Visibility.Visible : Visibility.Collapsed;
        if (!IsCrystalWizard)
        {
            // In the object workflow, any page other than Model counts as the motion phase;
            // otherwise only the Motion page does. In that phase the focus card is shown and the
            // model and marking cards are hidden.
            var modelPhase = _objectWorkflow ? _reliefPage != ReliefWorkspacePage.Model : _reliefPage == ReliefWorkspacePage.Motion;
            CrystalCard.Visibility = Visibility.Collapsed;
            ModelCard.Visibility = modelPhase ? Visibility.Collapsed : Visibility.Visible;
            FocusCard.Visibility = modelPhase ? Visibility.Visible : Visibility.Collapsed;
            MarkingCard.Visibility = modelPhase || _objectWorkflow ? Visibility.Collapsed : Visibility.Visible;
            ReliefWorkpieceFit.Visibility = Visibility.Visible;
            WizardStepTitleText.Text = Tr.T(modelPhase ? "ReliefWorkspace_Motion" : "ReliefWorkspace_Parameters");
            ReliefParametersPageButton.FontWeight = modelPhase ? FontWeights.Normal : FontWeights.Bold;
            ReliefMotionPageButton.FontWeight = modelPhase ? FontWeights.Bold : FontWeights.Normal;
            UpdateWizardNavigation();
            MachiningPanelStyle.RefreshAutomationTree(this);
            return;
        }

        ReliefWorkpieceFit.Visibility = Visibility.Collapsed;
        // In the crystal layout, exactly one card is shown, chosen by the current step.
        CrystalCard.Visibility = _wizard.Step == ReliefWizardStep.Crystal ? Visibility.Visible : Visibility.Collapsed;
        FocusCard.Visibility = _wizard.Step == ReliefWizardStep.Focus ? Visibility.Visible : Visibility.Collapsed;
        ModelCard.Visibility = _wizard.Step == ReliefWizardStep.Model ? Visibility.Visible : Visibility.Collapsed;
        MarkingCard.Visibility = _wizard.Step == ReliefWizardStep.Parameters ? Visibility.Visible : Visibility.Collapsed;
        var titles = IsCrystalWizard
            ? new[] { "Wizard_Crystal_StepCrystal", "Wizard_Crystal_StepFocus", "Wizard_Crystal_StepModel", "Wizard_Crystal_StepParameters" }
            : new[] { "Wizard_Relief_StepWorkpiece", "Wizard_Relief_StepFocus", "Wizard_Relief_StepModel", "Wizard_Relief_StepParameters" };
        // The step's integer value indexes the four titles, badges and labels, so it must stay
        // between 0 and 3.
        WizardStepTitleText.Text = Tr.T(titles[(int)_wizard.Step]);
        var badges = new[] { WizardStepBadge1, WizardStepBadge2, WizardStepBadge3, WizardStepBadge4 };
        var labels = new[] { WizardStepLabel1, WizardStepLabel2, WizardStepLabel3, WizardStepLabel4 };
        labels[0].Text = WizardModeText("Wizard_ChipWorkpiece", "Wizard_ChipCrystal");
        for (var index = 0; index < badges.Length; index++)
        {
            var active = index == (int)_wizard.Step;
            badges[index].Background = new SolidColorBrush(active ? Color.FromRgb(43, 108, 176) : Color.FromRgb(228, 233, 239));
            labels[index].Foreground = active ? System.Windows.Media.Brushes.White : new SolidColorBrush(Color.FromRgb(86, 102, 118));
        }
        // On the focus step, the Next button's caption asks the user to confirm the focus. The
        // button is hidden on the last step because marking starts from the parameters card.
        WizardNextButton.Content = Tr.T(_wizard.Step == ReliefWizardStep.Focus ? "Wizard_ConfirmFocusNext" : "Wizard_Next");
        WizardNextButton.Visibility = _wizard.Step == ReliefWizardStep.Parameters ? Visibility.Collapsed : Visibility.Visible;
        SetupScroll.ScrollToTop();
        UpdateWizardNavigation();
        if (ReliefVm.IsCrystalWorkspaceActive)
            RefreshCrystalImageEditor();
        MachiningPanelStyle.RefreshAutomationTree(this);
    }

    private void UpdateWizardNavigation()
    {
        // Returns early while the named controls have not been created yet.
        if (WizardNextButton is null) return;
        var busy = IsWizardBusy;
        ReliefDirectIntaglio.IsChecked = !ReliefVm.Relief;
        ReliefDirectPositive.IsChecked = ReliefVm.Relief;
        WizardLoadingBar.Visibility = _wizardInitializing ? Visibility.Visible : Visibility.Collapsed;
        WizardNextButton.IsEnabled = !busy;
        FocusDriveSelector.IsEnabled = !busy;
        OpticalModelChoicePanel.IsEnabled = !busy;
        OpticalRangeResolutionPanel.IsEnabled = !busy;
        WizardReliefModeButton.IsEnabled = !busy;
        WizardCrystalModeButton.IsEnabled = !busy;
        WizardSurfaceFocusEntry.IsEnabled = !busy;
        // Overrides the visibility set in UpdateWizardPage. Next is also hidden while busy and in
        // the relief layout.
        WizardNextButton.Visibility = !IsCrystalWizard || busy || _wizard.Step == ReliefWizardStep.Parameters
            ? Visibility.Collapsed : Visibility.Visible;
        // Back is disabled on the first step and while busy.
        WizardBackButton.IsEnabled = !busy && _wizard.Step != ReliefWizardStep.Crystal;
        // The footer and Stop button appear for any long-running move or preview. Marking is
        // stopped through GuideMarkButton instead, so it is not listed here.
        WizardFooter.Visibility = IsCrystalWizard || ReliefVm.IsPreviewing || ReliefVm.IsFocusFinding || _homing ||
            _wizardZMoving || ReliefVm.IsSurfaceFocusMoving || ReliefVm.IsOpticalFocusBusy || ReliefVm.IsOpticalModelChoiceBusy ? Visibility.Visible : Visibility.Collapsed;
        WizardStopButton.Visibility = ReliefVm.IsPreviewing || ReliefVm.IsFocusFinding || _homing || _wizardZMoving ||
            ReliefVm.IsSurfaceFocusMoving || ReliefVm.IsOpticalFocusBusy || ReliefVm.IsOpticalModelChoiceBusy ? Visibility.Visible : Visibility.Collapsed;
        RecordSurfaceFocusButton.IsEnabled = !busy;
        // In the crystal layout, optical focus needs an optical surface record and external focus
        // needs a surface focus record. Outside that layout this is always false.
        var recorded = IsCrystalWizard && (ReliefVm.IsOpticalFocus ? ReliefVm.HasOpticalSurfaceFocus : ReliefVm.HasSurfaceFocusRecord);
        SurfaceFocusPositionStatus.Text = ReliefVm.IsOpticalFocus
            ? ReliefVm.OpticalSurfaceStatusText : ReliefVm.SurfaceFocusStatusText;
        SurfaceFocusMissingHint.Text = ReliefVm.IsOpticalFocus
            ? OpticalFocusText.T("SurfaceRequired") : Tr.T("Wizard_SurfaceFocus_NeedRecord");
        MoveToFirstLayerButton.Content = ReliefVm.IsOpticalFocus
            ? OpticalFocusText.T("MoveFirst") : Tr.T("Wizard_SurfaceFocus_MoveToFirstLayer");
        MoveToFirstLayerButton.ToolTip = ReliefVm.IsOpticalFocus
            ? OpticalFocusText.T("RefractionHint") : Tr.T("Wizard_SurfaceFocus_MoveTip");
        SurfaceFocusMovePanel.Visibility = IsCrystalWizard || ReliefVm.IsSurfaceFocusMoving
            ? Visibility.Visible : Visibility.Collapsed;
        SurfaceFocusMissingHint.Visibility = recorded ? Visibility.Collapsed : Visibility.Visible;
        SurfaceFocusPositionStatus.Visibility = recorded || ReliefVm.IsSurfaceFocusMoving
            ? Visibility.Visible : Visibility.Collapsed;
        // Moving to the first layer needs a recorded surface, the parameters step, and no busy
        // operation.
        MoveToFirstLayerButton.IsEnabled = !busy && recorded && _wizard.Step == ReliefWizardStep.Parameters;
        GuidePreviewButton.Visibility = ReliefVm.IsCrystalWorkspaceActive && _wizard.Step == ReliefWizardStep.Parameters
            ? Visibility.Visible : Visibility.Collapsed;
        GuidePreviewButton.IsEnabled = !busy && _wizard.Step == ReliefWizardStep.Parameters;
        CrystalCard.IsEnabled = !busy;
        WizardParameterInputs.IsEnabled = !busy;
        CenterModelInCrystalButton.IsEnabled = !busy && WizardHasModel;
        var editable = !ReliefVm.FollowPen;
        WizardSpeedBox.IsEnabled = WizardFrequencyBox.IsEnabled = editable;
        WizardPowerBox.IsEnabled = editable && ReliefVm.PowerFieldEnabled;
        // The button stays enabled while marking so it can act as a stop button. In the crystal
        // layout, whether marking may start is decided by the wizard state.
        GuideMarkButton.IsEnabled = ReliefVm.IsMarking || (IsCrystalWizard
            ? _wizard.CanMark(WizardHasModel, busy)
            : WizardHasModel && !busy);
        GuideMarkButton.Content = ReliefVm.IsMarking
            ? Tr.T("ThreeD_Button_StopCurrentTask")
            : WizardModeText("Wizard_Relief_StartMark", "Wizard_Crystal_StartMark");
        // Warns only for external focus when the Z axis is configured as rotary or cannot convert
        // positions.
        WizardAxisStatusText.Text = !ReliefVm.IsOpticalFocus && (Z.Config.IsRotaryAxis || !Z.CanConvert)
            ? Tr.T("Wizard_ZNeedsSetup") : "";
        // Sizes use the 0.### format, so 12.3456 is shown as 12.346 and 20 as 20.
        WizardReviewText.Text = WizardModeText("Wizard_Relief_StepWorkpiece", "Wizard_Crystal_StepCrystal") +
            $" · {ReliefVm.CrystalSizeXMm:0.###} × {ReliefVm.CrystalSizeYMm:0.###} × {ReliefVm.CrystalSizeZMm:0.###} mm" +
            Environment.NewLine + Tr.T("ReliefVm_Model") + " · " + ReliefVm.ModelSizeText;
    }

    /// <summary>
    /// Returns true only when the step actually moved. It returns false in the relief layout, while
    /// busy, when the fit commit fails, or when the state refuses.
    /// </summary>
    internal bool AdvanceWizard()
    {
        EnsureWizardDocument();
        if (!IsCrystalWizard)
            return false;
        try
        {
            if (IsWizardBusy)
            {
                ShowWizardMessage(Tr.T("Wizard_Busy"));
                return false;
            }
            if (_wizard.Step == ReliefWizardStep.Crystal)
            {
                if (!TryCommitCrystalFit())
                    return false;
                _wizard.ConfigureCrystal(ReliefVm.GetCrystalFitSettings());
            }
            // The parsed value is discarded. The call validates the box and throws, with the bad
            // text selected, before the memo is saved.
            if (_wizard.Step == ReliefWizardStep.Focus && !ReliefVm.IsOpticalFocus &&
                !string.IsNullOrWhiteSpace(FocalPlaneBox.Text))
            {
                ReadWizardNumber(FocalPlaneBox, false);
                SaveFocalMemo();
            }
            // The first argument is true only when leaving the focus step.
            if (!_wizard.Advance(_wizard.Step == ReliefWizardStep.Focus, WizardHasModel, false, out var key))
            {
                // A refusal without a key leaves the status line unchanged.
                if (key != null)
                    ShowWizardMessage(Tr.T(IsCrystalWizard || key != "Wizard_NeedCrystal" ? key : "Wizard_NeedWorkpiece"));
                return false;
            }
            ShowWizardMessage("");
            UpdateWizardPage();
            return true;
        }
        catch (ArgumentException ex)
        {
            ShowWizardMessage(ex.Message);
            return false;
        }
    }

    private void OnWizardNext(object sender, RoutedEventArgs e)
    {
        // Focusing the button first makes any text box being edited lose keyboard focus before the
        // step is validated.
        WizardNextButton.Focus();
        AdvanceWizard();
    }

    private void OnWizardBack(object sender, RoutedEventArgs e)
    {
        // The busy flag is passed through so the state decides whether going back is allowed.
        _wizard.Back(IsWizardBusy);
        ShowWizardMessage("");
        UpdateWizardPage();
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture. Because NumberStyles.Float
    /// excludes thousands separators, "0,5" fails invariant parsing and then reads as 0.5 in a
    /// comma-decimal culture. NaN and infinities are rejected, and with positive set, zero and
    /// negatives are rejected too. On failure the box is focused and its text selected before the
    /// exception is thrown.
    /// </summary>
    private static double ReadWizardNumber(TextBox box, bool positive)
    {
        var text = box.Text.Trim();
        if ((double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
                double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) &&
            double.IsFinite(value) && (!positive || value > 0))
        {
            return value;
        }
        box.Focus();
        box.SelectAll();
        throw new ArgumentException(Tr.T("Wizard_InvalidNumber"));
    }

    /// <summary>
    /// True for a finished editor task not yet handled that faulted, was cancelled, or returned
    /// false. For example, a task that completed with false and differs from _lastHandledLayerEdit
    /// counts as rejected.
    /// </summary>
    private bool RecentlyRejectedLayerEdit(Task<bool> task)
        => task is not null && !ReferenceEquals(task, _lastHandledLayerEdit) &&
           task.IsCompleted && !(task.IsCompletedSuccessfully && task.Result);

    private bool HasPendingReliefLayerHeightEdit()
    {
        // Applies only to the relief layout with a selected slice, outside the photo panel and dot
        // mode.
        if (IsCrystalWizard || ReliefVm.IsPhotoPanel || ReliefVm.IsDotMode || !ReliefVm.HasSelectedSlice)
            return false;
        var pending = ReliefLayerHeightEditor.GetPending(WizardReliefLayerHeightBox);
        // Because && binds tighter than ||, keyboard focus inside the layer-height box counts as
        // pending even when no editor task exists.
        return pending != null && (!pending.IsCompleted || RecentlyRejectedLayerEdit(pending)) ||
               WizardReliefLayerHeightBox.IsKeyboardFocusWithin;
    }
}
