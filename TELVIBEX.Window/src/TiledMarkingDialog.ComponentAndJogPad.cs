/*
 * Builds the tiled-marking dialog's view in code and keeps its workflow guidance, busy state and
 * encoder readout in step with the job and plan state. InitializeComponent registers the internal
 * element fields by name, wires control events to their handlers, and nests the controls into
 * three numbered step cards beside a plan-preview column, above a footer of navigation buttons.
 * UpdateWorkflowGuidance derives the current step and a status key from job, pause, reconnect and
 * plan state, then highlights the matching card and enables the run and positioning buttons.
 * SetBusy switches the dialog between editing and running, and OnClosing turns a close during an
 * operation into a cancel.
 */
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class TiledMarkingDialog : Dialog
{
    /// <summary>
    /// Each element exists from construction, so InitializeComponent can register and arrange it;
    /// the field name is also the name it is registered under.
    /// </summary>
    internal Grid SettingsRoot = new();
    internal TextBlock Step1Label = new();
    internal TextBlock Step2Label = new();
    internal TextBlock Step3Label = new();
    internal DockPanel MachineHeader = new();
    internal Button AxisSettingsButton = new();
    internal TextBlock DeviceSetupSummary = new();
    internal TextBlock AxisConfigurationSummary = new();
    internal TextBlock WorkflowHint = new();
    internal Grid SettingsBody = new();
    internal ScrollViewer InputsScroll = new();
    internal StackPanel Inputs = new();
    internal Border SplitCard = new();
    internal StackPanel SplitStep = new();
    internal Border SplitBadge = new();
    internal TextBlock ArtworkSizeSummary = new();
    internal TextBlock SplitModeSummary = new();
    internal TextBlock SplitAutoSummary = new();
    internal StackPanel QuickTravelSettings = new();
    internal RadioButton QuickTravel300 = new();
    internal RadioButton QuickTravel500 = new();
    internal RadioButton QuickTravel800 = new();
    internal RadioButton QuickTravelCustom = new();
    internal Grid QuickTravelCustomInputs = new();
    internal TextBox QuickTravelX = new();
    internal TextBox QuickTravelY = new();
    internal TextBlock QuickTravelError = new();
    internal TextBlock QuickTravelLimitsHint = new();
    internal StackPanel InlineTileSizeSettings = new();
    internal Button UseLensFieldButton = new();
    internal TextBox TileWidth = new();
    internal TextBox TileHeight = new();
    internal TextBlock DeviceAreaNotice = new();
    internal Button RestoreAutoButton = new();
    internal TextBlock ArtworkSummary = new();
    internal Button SplitSettingsButton = new();
    internal CheckBox FixedWorkpiece = new();
    internal Grid WorkpieceSizeEditor = new();
    internal TextBox WorkpieceWidth = new();
    internal TextBox WorkpieceHeight = new();
    internal TextBox MarginX = new();
    internal TextBox MarginY = new();
    internal TextBlock StartCornerLabel = new();
    internal ComboBox StartCorner = new();
    internal CheckBox Snake = new();
    internal Border StageCard = new();
    internal StackPanel StageStep = new();
    internal Border StageBadge = new();
    internal Border DatumBadge = new();
    internal TextBlock DatumReadout = new();
    internal ComboBox StartTileChoice = new();
    internal TextBlock PositionPrompt = new();
    internal TextBlock LastEndPosition = new();
    internal TextBlock ReferenceSummary = new();
    internal JogPad TilingJogPad = new();
    internal Button TilingJogUpLeft = new();
    internal Button TilingJogUpRight = new();
    internal Button TilingJogUp = new();
    internal Button TilingJogLeft = new();
    internal Button TilingJogRight = new();
    internal Button TilingJogDown = new();
    internal Button TilingJogDownLeft = new();
    internal Button TilingJogDownRight = new();
    internal TextBox JogStep = new();
    internal TextBlock FirstTileSummary = new();
    internal Button RedLightStartButton = new();
    internal Button CaptureDatumButton = new();
    internal CheckBox ArrowsReverseX = new();
    internal CheckBox ArrowsReverseY = new();
    internal Button ReadPositionButton = new();
    internal Expander PositionAdvanced = new();
    internal ComboBox MotionLayout = new();
    internal CheckBox FirstTileAtCurrent = new();
    internal CheckBox StationaryTrial = new();
    internal ComboBox WorkpieceCorner = new();
    internal TextBlock CurrentPosition = new();
    internal Border RunCard = new();
    internal StackPanel RunStep = new();
    internal Border RunBadge = new();
    internal Button DarkRunButton = new();
    internal Button MarkButton = new();
    internal Button PrevTileButton = new();
    internal ComboBox TileChoice = new();
    internal Button NextTileButton = new();
    internal Button GoTileButton = new();
    internal Button RedLightTileButton = new();
    internal Button GoStartButton = new();
    internal CheckBox RedLightFrame = new();
    internal CheckBox MarkSelectedOnly = new();
    internal TextBlock EndPositionSummary = new();
    internal TextBlock RangeSummary = new();
    internal Button PreviewButton = new();
    internal Border PlanPreviewCard = new();
    internal TextBlock PlanSummary = new();
    internal TiledMarkingPreview TilePreview = new();
    internal TextBlock FieldSummary = new();
    internal TextBlock TravelSummary = new();
    internal TextBlock EncoderReadout = new();
    internal TextBlock Status = new();
    internal Grid SettingsFooter = new();
    internal Button CloseButton = new();
    internal Button EvidenceButton = new();
    internal StackPanel NavigationButtons = new();
    internal Button SaveButton = new();
    internal Button PreviousButton = new();
    internal Button NextButton = new();
    internal Button PauseButton = new();
    internal Button ContinueButton = new();
    internal Button StopButton = new();

    /// <summary>
    /// Only instance fields declared internal (IsAssembly) that hold a FrameworkElement get a name,
    /// so locals such as the step preset buttons stay unnamed.
    /// </summary>
    public void InitializeComponent()
    {
        // The names markup would register: CaptureEditorDraft and RestoreEditorDraft read the
        // editor fields through FindName.
        NameScope.SetNameScope(this, new NameScope());
        foreach (var field in typeof(TiledMarkingDialog).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            if (field.IsAssembly && field.GetValue(this) is FrameworkElement element)
                RegisterName(field.Name, element);
        var inputStyle = new Style(typeof(TextBox));
        inputStyle.Setters.Add(new EventSetter(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(InputChanged)));
        SettingsRoot.Resources.Add(typeof(TextBox), inputStyle);

        for (var row = 0; row < 5; row++)
            SettingsRoot.RowDefinitions.Add(new RowDefinition { Height = row == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        var stepLabels = new StackPanel { Orientation = Orientation.Horizontal };
        AddChildren(stepLabels, Step1Label, Step2Label, Step3Label);

        AxisSettingsButton.Click += AxisSettings_Click;
        DockPanel.SetDock(AxisSettingsButton, Dock.Right);
        AddChildren(MachineHeader, AxisSettingsButton, DeviceSetupSummary, AxisConfigurationSummary);

        SplitBadge.Child = new TextBlock { Text = "1" };
        QuickTravel300.Checked += QuickTravelPresetChanged;
        QuickTravel500.Checked += QuickTravelPresetChanged;
        QuickTravel800.Checked += QuickTravelPresetChanged;
        QuickTravelCustom.Checked += QuickTravelPresetChanged;
        QuickTravelX.TextChanged += QuickTravelTextChanged;
        QuickTravelY.TextChanged += QuickTravelTextChanged;
        QuickTravelCustomInputs.ColumnDefinitions.Add(new ColumnDefinition());
        QuickTravelCustomInputs.ColumnDefinitions.Add(new ColumnDefinition());
        AddChildren(QuickTravelCustomInputs, Place(QuickTravelX, 0, 0), Place(QuickTravelY, 0, 1));
        AddChildren(QuickTravelSettings, QuickTravel300, QuickTravel500, QuickTravel800, QuickTravelCustom,
            QuickTravelCustomInputs, QuickTravelError, QuickTravelLimitsHint);
        UseLensFieldButton.Click += UseLensField_Click;
        AddChildren(InlineTileSizeSettings, UseLensFieldButton, TileWidth, TileHeight);
        RestoreAutoButton.Click += RestoreAuto_Click;
        SplitSettingsButton.Click += SplitSettings_Click;
        FixedWorkpiece.Checked += WorkpieceModeChanged;
        FixedWorkpiece.Unchecked += WorkpieceModeChanged;
        WorkpieceSizeEditor.ColumnDefinitions.Add(new ColumnDefinition());
        WorkpieceSizeEditor.ColumnDefinitions.Add(new ColumnDefinition());
        AddChildren(WorkpieceSizeEditor, Place(WorkpieceWidth, 0, 0), Place(WorkpieceHeight, 0, 1));
        StartCorner.SelectionChanged += OptionChanged;
        Snake.Checked += OptionChanged;
        Snake.Unchecked += OptionChanged;
        AddChildren(SplitStep, SplitBadge, ArtworkSizeSummary, SplitModeSummary, SplitAutoSummary, QuickTravelSettings,
            InlineTileSizeSettings, DeviceAreaNotice, RestoreAutoButton, ArtworkSummary, SplitSettingsButton, FixedWorkpiece,
            WorkpieceSizeEditor, MarginX, MarginY, StartCornerLabel, StartCorner, Snake);
        SplitCard.Child = SplitStep;

        StageBadge.Child = new TextBlock { Text = "2" };
        DatumBadge.Child = DatumReadout;
        StartTileChoice.SelectionChanged += StartTileChoice_Changed;
        for (var index = 0; index < 3; index++)
        {
            TilingJogPad.RowDefinitions.Add(new RowDefinition());
            TilingJogPad.ColumnDefinitions.Add(new ColumnDefinition());
        }
        foreach (var jog in new[] { TilingJogUpLeft, TilingJogUpRight, TilingJogUp, TilingJogLeft, TilingJogRight, TilingJogDown, TilingJogDownLeft, TilingJogDownRight })
            jog.Click += Jog_Click;
        AddChildren(TilingJogPad, Place(TilingJogUpLeft, 0, 0), Place(TilingJogUpRight, 0, 2), Place(TilingJogUp, 0, 1),
            Place(TilingJogLeft, 1, 0), Place(TilingJogRight, 1, 2), Place(TilingJogDown, 2, 1),
            Place(TilingJogDownLeft, 2, 0), Place(TilingJogDownRight, 2, 2));
        var stepPresets = new StackPanel { Orientation = Orientation.Horizontal };
        for (var index = 0; index < 3; index++)
        {
            var preset = new Button();
            preset.Click += StepPreset_Click;
            stepPresets.Children.Add(preset);
        }
        RedLightStartButton.Click += RedLightStart_Click;
        CaptureDatumButton.Click += CaptureDatum_Click;
        ArrowsReverseX.Click += ArrowsReverse_Click;
        ArrowsReverseY.Click += ArrowsReverse_Click;
        ReadPositionButton.Click += ReadPosition_Click;
        var useFirstTileModeButton = new Button();
        useFirstTileModeButton.Click += UseFirstTileMode_Click;
        var advancedSplitSettingsButton = new Button();
        advancedSplitSettingsButton.Click += SplitSettings_Click;
        MotionLayout.SelectionChanged += OptionChanged;
        FirstTileAtCurrent.Checked += FirstTileAtCurrentChanged;
        FirstTileAtCurrent.Unchecked += FirstTileAtCurrentChanged;
        StationaryTrial.Checked += StationaryTrialChanged;
        StationaryTrial.Unchecked += StationaryTrialChanged;
        WorkpieceCorner.SelectionChanged += OptionChanged;
        var advanced = new StackPanel();
        AddChildren(advanced, useFirstTileModeButton, advancedSplitSettingsButton, MotionLayout, FirstTileAtCurrent,
            StationaryTrial, WorkpieceCorner);
        PositionAdvanced.Content = advanced;
        AddChildren(StageStep, StageBadge, DatumBadge, StartTileChoice, PositionPrompt, LastEndPosition, ReferenceSummary,
            TilingJogPad, stepPresets, JogStep, FirstTileSummary, RedLightStartButton, CaptureDatumButton, ArrowsReverseX,
            ArrowsReverseY, ReadPositionButton, PositionAdvanced, CurrentPosition);
        StageCard.Child = StageStep;

        RunBadge.Child = new TextBlock { Text = "3" };
        DarkRunButton.Click += DarkRun_Click;
        MarkButton.Click += Mark_Click;
        PrevTileButton.Click += PrevTile_Click;
        TileChoice.SelectionChanged += TileChoice_Changed;
        NextTileButton.Click += NextTile_Click;
        GoTileButton.Click += GoTile_Click;
        RedLightTileButton.Click += RedLightTile_Click;
        GoStartButton.Click += GoStart_Click;
        MarkSelectedOnly.Click += MarkSelectedOnly_Click;
        PreviewButton.Click += Preview_Click;
        AddChildren(RunStep, RunBadge, DarkRunButton, MarkButton, PrevTileButton, TileChoice, NextTileButton, GoTileButton,
            RedLightTileButton, GoStartButton, RedLightFrame, MarkSelectedOnly, EndPositionSummary, RangeSummary, PreviewButton);
        RunCard.Child = RunStep;

        AddChildren(Inputs, SplitCard, StageCard, RunCard);
        InputsScroll.Content = Inputs;

        var planPreview = new StackPanel();
        AddChildren(planPreview, PlanSummary, TilePreview, FieldSummary, TravelSummary, EncoderReadout, Status);
        PlanPreviewCard.Child = planPreview;
        SettingsBody.ColumnDefinitions.Add(new ColumnDefinition());
        SettingsBody.ColumnDefinitions.Add(new ColumnDefinition());
        AddChildren(SettingsBody, Place(InputsScroll, 0, 0), Place(PlanPreviewCard, 0, 1));

        CloseButton.Click += Close_Click;
        EvidenceButton.Click += Evidence_Click;
        SaveButton.Click += Save_Click;
        PreviousButton.Click += Previous_Click;
        NextButton.Click += Next_Click;
        PauseButton.Click += Pause_Click;
        ContinueButton.Click += Continue_Click;
        StopButton.Click += Stop_Click;
        NavigationButtons.Orientation = Orientation.Horizontal;
        AddChildren(NavigationButtons, SaveButton, PreviousButton, NextButton, PauseButton, ContinueButton, StopButton);
        for (var index = 0; index < 3; index++)
            SettingsFooter.ColumnDefinitions.Add(new ColumnDefinition { Width = index == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        AddChildren(SettingsFooter, Place(CloseButton, 0, 0), Place(EvidenceButton, 0, 1), Place(NavigationButtons, 0, 2));

        AddChildren(SettingsRoot, Place(stepLabels, 0, 0), Place(MachineHeader, 1, 0), Place(WorkflowHint, 2, 0),
            Place(SettingsBody, 3, 0), Place(SettingsFooter, 4, 0));
        Content = SettingsRoot;
    }

    // The view is built in code above, so no markup connects elements or styles.
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) { }

    /// <summary>
    /// As with the component connector, there are no markup styles to hook up.
    /// </summary>
    void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) { }

    /// <summary>
    /// Children are added in argument order, which is their stacking order in a StackPanel and
    /// their drawing order within a Grid.
    /// </summary>
    static void AddChildren(Panel panel, params UIElement[] children)
    {
        foreach (var child in children) panel.Children.Add(child);
    }

    /// <summary>
    /// Sets the attached Grid row and column and returns the same element so it can be passed
    /// inline to AddChildren; for example Place(TilingJogUp, 0, 1) puts the up arrow in the top
    /// middle cell of the 3x3 pad.
    /// </summary>
    static T Place<T>(T element, int row, int column) where T : UIElement
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        return element;
    }

    void UpdateWorkflowGuidance()
    {
        if (WorkflowHint is null) return;
        var active = HasActiveOperation;
        var stopping = _stopOutputTask is { IsCompleted: false };
        var reconnecting = _reconnect?.IsWaiting == true;
        var paused = _pause?.IsPaused == true;
        var pausePending = _pause?.IsPauseRequested == true;
        var processing = _isRunningJob || _pause?.IsActive == true || reconnecting || stopping;
        var hasArtwork = !_sourceInvalid && _plan is not null && _plan.SourcePointCount > 0;
        // Step indexes the cards: processing gives 2 (run), an active operation that is not
        // processing gives 1 (stage), no usable artwork gives 0 (split), and an idle dialog with
        // artwork gives 2 again.
        var step = processing ? 2 : active ? 1 : !hasArtwork ? 0 : 2;
        // The first matching condition wins, so a job that is both paused and reconnecting shows
        // FlowReconnect; without artwork the key is FlowNoArtwork when there are no groups and
        // FlowInvalid otherwise.
        var status = stopping ? "FlowStopping" : reconnecting ? "FlowReconnect" : paused ? "FlowPaused" :
            pausePending ? "PausePending" : processing ? "Processing" : active ? "FlowPositioning" :
            _sourceInvalid ? "FlowUpdating" : !hasArtwork ? _groups.Count == 0 ? "FlowNoArtwork" : "FlowInvalid" :
            !_aligned ? "FlowNeedsDatum" : "FlowLocated";
        // The status key is localized first and then inserted into the FlowStatus format.
        WorkflowHint.Text = TilingText.F("FlowStatus", TilingText.T(status));
        // Brushes are rebuilt only when the highlighted step changes, not on every guidance
        // update.
        if (_highlightedStep != step)
        {
            _highlightedStep = step;
            Border[] cards = [SplitCard, StageCard, RunCard];
            Border[] badges = [SplitBadge, StageBadge, RunBadge];
            for (var index = 0; index < cards.Length; index++)
            {
                var current = index == step;
                // The current card and badge get a dark blue, the others pale grey-blue, with the
                // badge digit switching between white and slate grey.
                cards[index].BorderBrush = new SolidColorBrush(current ? Color.FromRgb(33, 72, 129) : Color.FromRgb(211, 222, 235));
                badges[index].Background = new SolidColorBrush(current ? Color.FromRgb(33, 72, 129) : Color.FromRgb(229, 234, 240));
                ((TextBlock)badges[index].Child).Foreground = current ? Brushes.White : Brushes.SlateGray;
            }
        }
        // Marking and dark runs share one rule: a plan with source points, no active operation and
        // no hardware preview.
        MarkButton.IsEnabled = DarkRunButton.IsEnabled = hasArtwork && !active && !HardwarePreview;
        // Capturing the datum also needs a position reader, and the red-light start needs both a
        // reader and a run.
        CaptureDatumButton.IsEnabled = hasArtwork && _readPosition is not null && !active && !HardwarePreview;
        RedLightStartButton.IsEnabled = hasArtwork && _readPosition is not null && _run is not null &&
            !active && !HardwarePreview;
        // In hardware preview the button is disabled, so the offline hint is only visible because
        // showing tooltips on disabled elements is turned on.
        CaptureDatumButton.ToolTip = HardwarePreview ? TilingText.T("LocateStartOfflineHint") : null;
        ToolTipService.SetShowOnDisabled(CaptureDatumButton, true);
    }

    /// <summary>
    /// May be called from any thread; off the UI thread it re-posts itself through BeginInvoke and
    /// returns, so the readout is only written on the dispatcher thread. Each missing encoder count
    /// is shown as the localized NotRead text.
    /// </summary>
    internal void UpdateHardwarePosition(CC3DXYPosition position)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdateHardwarePosition(position));
            return;
        }
        EncoderReadout.Text = TilingText.T("Encoders") + " · " +
            TilingText.F("EncoderValues",
                position.XEncoderCounts?.ToString(CultureInfo.CurrentCulture) ?? TilingText.T("NotRead"),
                position.YEncoderCounts?.ToString(CultureInfo.CurrentCulture) ?? TilingText.T("NotRead"));
    }

    /// <summary>
    /// Starting creates a fresh cancellation source per operation, clears the evidence path and
    /// starts the reconnect refresh; ending disposes that source and keeps the reconnect refresh
    /// going only while docked content exists and the dock is not disposed.
    /// </summary>
    void SetBusy(bool busy)
    {
        if (busy)
        {
            _cancellation = new CancellationTokenSource();
            UpdateEvidencePath(null);
            _reconnectRefresh.Start();
        }
        else
        {
            _cancellation?.Dispose();
            _cancellation = null;
            if (DockedContent is not null && !_dockDisposed) _reconnectRefresh.Start();
            else _reconnectRefresh.Stop();
        }
        // Editing, navigation, save and close are disabled together while busy, and Stop is
        // visible only then.
        Inputs.IsEnabled = MachineHeader.IsEnabled = NextButton.IsEnabled = PreviousButton.IsEnabled =
            SaveButton.IsEnabled = CloseButton.IsEnabled = !busy;
        StopButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RefreshReconnectState();
        // A source change that arrived during the job is acted on once the dialog is idle again.
        if (!busy && _sourceInvalid && !_dockDisposed) _refresh.Start();
    }

    /// <summary>
    /// While idle the window closes normally, and a standalone layout first keeps its editor draft
    /// and stops both refreshes; the _dockDisposed flag makes that happen once. During an operation
    /// the close is cancelled and the operation is cancelled instead.
    /// </summary>
    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!HasActiveOperation)
        {
            if (_standaloneLayout && !_dockDisposed)
            {
                ClosedEditorDraft = CaptureEditorDraft();
                _dockDisposed = true;
                _refresh.Stop();
                _reconnectRefresh.Stop();
            }
            return;
        }
        e.Cancel = true;
        CancelDockedOperation("window closing");
    }

    /// <summary>
    /// Takes focus only when the jog input host is active and visible, the pad is enabled, nothing
    /// is docked or running, hardware preview is off and focus is not already in an editing
    /// control, so typing in a field is never interrupted.
    /// </summary>
    void FocusSessionJogPad()
    {
        if (_jogInputHost?.IsActive == true && _jogInputRoot!.IsVisible && TilingJogPad.IsEnabled && !_dockDisposed &&
            _dockedAxis is null && !HasActiveOperation && !HardwarePreview &&
            !MechanicalXYControlDialog.IsEditingFocus(Keyboard.FocusedElement as DependencyObject))
            TilingJogPad.Focus();
    }

    /// <summary>
    /// The stage jog pad: the 3x3 grid of jog buttons. Keyboard focus on its shift indicator counts
    /// as jog focus only while its pivot is enabled; the pad as built shows no shift indicator and
    /// has no pivot, so neither is set and focus on the pad's buttons alone counts.
    /// </summary>
    internal sealed class JogPad : Grid
    {
        /// <summary>
        /// InitializeComponent never sets this, so it stays null unless a caller assigns it.
        /// </summary>
        internal UIElement? ShiftIndicator { get; set; }
        internal bool PivotEnabled { get; set; }
    }
}
