/*
 * Drives the tiling dialog's reference split controls and quick stage-travel presets, the paths
 * that push new machine or split settings into the editor, the dialog's constructor and tile
 * selection. Most edits change the shared _machine settings, then stop the _refresh debounce timer
 * and call RebuildPlan, usually after RetainDatumForReplan so the captured datum carries into the
 * new plan. Control updates made by code are fenced by _referenceSyncing, _syncQuickTravel or a
 * cleared _initialized, so the change handlers they raise return early instead of treating them as
 * operator edits. Quick-travel drafts keep the raw travel text, even when it doesn't parse, across
 * a restore, but only while the draft still matches the machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class TiledMarkingDialog : Dialog
{
    /// <summary>
    /// Builds three combo rows and a two-column count grid, inserts them at index 1 of SplitStep
    /// and hides the quick-travel settings. Initial values come from _machine.Split, so
    /// RefreshReferenceSplitOptions and ReadReferenceSplitOptions depend on these controls
    /// existing; both return early while _referenceDivision is still null.
    /// </summary>
    private void AddReferenceSplitOptions()
    {
        var options = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The selected index is cast straight to the enum here and in ReadReferenceSplitOptions,
        // so the item order must match the enum's numeric values.
        _referenceObject = CreateComboRow(options, "ObjectMode", "TilingObjectMode", [TilingText.T("Forced"), TilingText.T("Preserve")], (int)_machine.Split.ObjectMode);
        _referencePrimary = CreateComboRow(options, "Primary", "TilingPrimaryAxis", ["X", "Y"], (int)_machine.Split.PrimaryAxis);
        // Item indexes are 0 for lens field, 1 for equal count and 2 for fixed size; the count
        // grid and the redirect handler below test these numbers directly.
        _referenceDivision = CreateComboRow(options, "OptionsTitle", "TilingDivisionMode", [TilingText.T("UseLensField"), TilingText.T("EqualCount"), TilingText.T("FixedSize")], ReferenceSizeChoice);
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Draft text wins over the machine value, so a count the operator was still typing
        // survives a restore. The machine value is used when there is no draft or its text is
        // null.
        _referenceColumns = new TextBox { Text = _referenceRestoredDraft?.EqualColumnsText ?? _machine.Split.EqualColumns.ToString(CultureInfo.CurrentCulture), MinWidth = 0, Margin = new Thickness(0, 0, 4, 0) };
        _referenceRows = new TextBox { Text = _referenceRestoredDraft?.EqualRowsText ?? _machine.Split.EqualRows.ToString(CultureInfo.CurrentCulture), MinWidth = 0, Margin = new Thickness(4, 0, 0, 0) };
        AutomationProperties.SetAutomationId(_referenceColumns, "TilingEqualColumns");
        AutomationProperties.SetName(_referenceColumns, "X");
        AutomationProperties.SetAutomationId(_referenceRows, "TilingEqualRows");
        AutomationProperties.SetName(_referenceRows, "Y");
        grid.Children.Add(_referenceColumns);
        Grid.SetColumn(_referenceRows, 1);
        grid.Children.Add(_referenceRows);
        options.Children.Add(grid);
        _referenceCounts = grid;
        // The column and row boxes only matter for equal count, index 1, so they are hidden for
        // the other two choices.
        _referenceCounts.Visibility = _referenceDivision.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        _referenceColumns.TextChanged += InputChanged;
        _referenceRows.TextChanged += InputChanged;
        _referenceObject.SelectionChanged += OptionChanged;
        _referencePrimary.SelectionChanged += OptionChanged;
        // Fixed size, index 2, is never kept as the selection here. Picking it moves to step 1,
        // puts the combo back to index 0 and leaves the caret at the end of the column box.
        _referenceDivision.SelectionChanged += (_, _) =>
        {
            _referenceCounts.Visibility = _referenceDivision.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            // Returns when RefreshReferenceSizeChoice is setting the index from code, or for any
            // choice other than fixed size. Only an operator pick of index 2 reaches the redirect.
            if (_referenceSyncing || _referenceDivision.SelectedIndex != 2)
            {
                return;
            }
            var selection = _referenceColumns;
            // The caret offset is taken before ShowStep runs, so it is the length of the text as
            // it was before the step switch.
            var insertion = selection.Text.Length;
            // _referenceSyncing is held only across ShowStep so the step switch is not taken as an
            // operator edit of the split.
            _referenceSyncing = true;
            ShowStep(1);
            _referenceSyncing = false;
            // This re-enters the handler with index 0; that pass only updates visibility and then
            // returns at the guard.
            _referenceDivision.SelectedIndex = 0;
            _referenceCounts.Visibility = Visibility.Collapsed;
            selection.Focus();
            selection.Select(insertion, 0);
        };
        SplitStep.Children.Insert(1, options);
        QuickTravelSettings.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Yields 2 (fixed size) only when the mode is FieldSize and the tile size was set by hand.
    /// Otherwise the mode's numeric value is used as the index directly. For example, EqualCount
    /// maps to its own enum value, which must be 1 to match the combo.
    /// </summary>
    private int ReferenceSizeChoice => _machine.Split.DivisionMode != TileDivisionMode.FieldSize || !_manualTileSize ? (int)_machine.Split.DivisionMode : 2;
    /// <summary>
    /// Sets the division combo from the machine. It holds _referenceSyncing so that a value of 2
    /// does not trigger the step-1 redirect, and the finally clears the flag even if a handler
    /// throws.
    /// </summary>
    private void RefreshReferenceSizeChoice()
    {
        if (_referenceDivision == null)
        {
            return;
        }
        _referenceSyncing = true;
        try
        {
            _referenceDivision.SelectedIndex = ReferenceSizeChoice;
            _referenceCounts.Visibility = _referenceDivision.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _referenceSyncing = false; }
    }
    /// <summary>
    /// Copies every reference control back from _machine.Split. The count boxes are overwritten
    /// with the machine values, so any unparsed text in them is lost.
    /// </summary>
    private void RefreshReferenceSplitOptions()
    {
        if (_referenceDivision == null)
        {
            return;
        }
        RefreshReferenceSizeChoice();
        _referencePrimary.SelectedIndex = (int)_machine.Split.PrimaryAxis;
        _referenceObject.SelectedIndex = (int)_machine.Split.ObjectMode;
        _referenceColumns.Text = _machine.Split.EqualColumns.ToString(CultureInfo.CurrentCulture);
        _referenceRows.Text = _machine.Split.EqualRows.ToString(CultureInfo.CurrentCulture);
    }
    /// <summary>
    /// Reads axis and object mode into split. The division mode is not taken from the combo, so the
    /// counts are read only when split already uses EqualCount.
    /// </summary>
    private void ReadReferenceSplitOptions(TiledMarkingConfig split)
    {
        if (_referenceDivision == null)
        {
            return;
        }
        split.PrimaryAxis = (TilePrimaryAxis)_referencePrimary.SelectedIndex;
        split.ObjectMode = (TileObjectMode)_referenceObject.SelectedIndex;
        if (split.DivisionMode != TileDivisionMode.EqualCount)
        {
            return;
        }
        // Parsing uses the current culture. Text such as "0", "-2" or "abc" in either box fails,
        // and nothing is written to split.
        if (!int.TryParse(_referenceColumns.Text, out var columns) || columns < 1
            || !int.TryParse(_referenceRows.Text, out var rows) || rows < 1)
        {
            throw new ArgumentException(TilingText.T("EqualCount"));
        }
        // Both counts are assigned only after both are valid, so split is never left half updated.
        split.EqualColumns = columns;
        split.EqualRows = rows;
    }
    /// <summary>
    /// Builds mirror controls bound to named elements of the processing bar. Checked state and text
    /// are two-way, so an edit here writes straight into the bar. IsEnabled is one-way, so a
    /// control is enabled only while its source is.
    /// </summary>
    private static FrameworkElement CreateBatchEditor(MainWindowProcessingParameterBar processing)
    {
        CheckBox check(string key, string name)
        {
            var source = (CheckBox)processing.FindName(name);
            var checkBox = new CheckBox { Content = Tr.T(key), Margin = new Thickness(0, 4, 0, 4) };
            checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Source = source, Mode = BindingMode.TwoWay });
            checkBox.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled") { Source = source });
            // For example, the source "ContinuousProcessing" gets the automation id
            // "TilingContinuousProcessing".
            AutomationProperties.SetAutomationId(checkBox, "Tiling" + name);
            return checkBox;
        }
        var editor = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        editor.Children.Add(new TextBlock { Text = Tr.T("PpBar_Total") });
        var total = new TextBox { Margin = new Thickness(0, 4, 0, 8), MinWidth = 0 };
        // PropertyChanged pushes each keystroke into TotalCount instead of waiting for focus to
        // leave the box.
        total.SetBinding(TextBox.TextProperty, new Binding("Text") { Source = processing.FindName("TotalCount"), Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        total.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled") { Source = processing.FindName("TotalCount") });
        AutomationProperties.SetAutomationId(total, "TilingTotalCount");
        editor.Children.Add(total);
        editor.Children.Add(check("Common_ContinuousMark", "ContinuousProcessing"));
        editor.Children.Add(check("Common_SelectMark", "SelectionProcessing"));
        return editor;
    }
    /// <summary>
    /// Preview from the toolbar needs a live dock, no active operation, and the dialog's own
    /// Preview button to be enabled.
    /// </summary>
    internal bool CanPreviewFromToolbar => !_dockDisposed && !HasActiveOperation && PreviewButton.IsEnabled;
    internal void PreviewFromToolbar()
    {
        if (CanPreviewFromToolbar)
        {
            // Runs the same handler as the Preview button, so both entry points share one path.
            Preview_Click(this, new RoutedEventArgs());
        }
    }
    internal void OpenParametersFromToolbar()
    {
        // The standalone axis settings open only when no axis editor is docked; otherwise the call
        // does nothing.
        if (!_dockDisposed && !HasActiveOperation && _dockedAxis == null)
        {
            OpenStandaloneAxisSettings();
        }
    }
    /// <summary>
    /// Loads the current X and Y travel into the quick-travel controls and records them as the
    /// original values for a draft. It also picks the matching preset radio and clears the edited
    /// flag. _syncQuickTravel keeps the preset and text handlers from reapplying these values.
    /// </summary>
    private void SyncQuickTravel()
    {
        if (QuickTravelX == null)
        {
            return;
        }
        _syncQuickTravel = true;
        try
        {
            var x = _machine.XReference.TravelMm;
            var y = _machine.YReference.TravelMm;
            _quickTravelOriginalX = x;
            _quickTravelOriginalY = y;
            QuickTravelX.Text = N(x);
            QuickTravelY.Text = N(y);
            // Match returns 0, 1 or 2 for the three presets; any negative value selects custom and
            // shows the inputs.
            var preset = TiledStageTravelPresets.Match(x, y);
            QuickTravel300.IsChecked = preset == 0;
            QuickTravel500.IsChecked = preset == 1;
            QuickTravel800.IsChecked = preset == 2;
            QuickTravelCustom.IsChecked = preset < 0;
            QuickTravelCustomInputs.Visibility = preset < 0 ? Visibility.Visible : Visibility.Collapsed;
            QuickTravelError.Text = "";
            _quickTravelEdited = false;
            // The limits hint is shown when either axis has soft limits enabled.
            QuickTravelLimitsHint.Visibility = _machine.XAxis.SoftLimitsEnabled || _machine.YAxis.SoftLimitsEnabled
                ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _syncQuickTravel = false; }
    }
    /// <summary>
    /// Each radio raises this. Only the one that becomes checked acts, and changes made while
    /// syncing, before initialization or during an active operation are ignored.
    /// </summary>
    private void QuickTravelPresetChanged(object sender, RoutedEventArgs e)
    {
        if (_syncQuickTravel || !_initialized || HasActiveOperation || sender is not RadioButton source
            || source.IsChecked != true)
        {
            return;
        }
        var custom = source == QuickTravelCustom;
        QuickTravelCustomInputs.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        _quickTravelEdited = true;
        if (custom)
        {
            // The text handler does not use its arguments, so passing nulls validates and applies
            // whatever the custom boxes already hold.
            QuickTravelTextChanged(null, null);
            return;
        }
        // Any radio other than 300 or 500 maps to index 2. Both axes get the same preset size.
        var index = source == QuickTravel300 ? 0 : source == QuickTravel500 ? 1 : 2;
        var value = TiledStageTravelPresets.Sizes[index];
        // The texts are written under the sync flag so QuickTravelTextChanged does not apply the
        // value a second time.
        _syncQuickTravel = true;
        try
        {
            QuickTravelX.Text = N(value);
            QuickTravelY.Text = N(value);
        }
        finally { _syncQuickTravel = false; }
        QuickTravelError.Text = "";
        ApplyQuickTravel(value, value);
    }
    /// <summary>
    /// Acts only in custom mode. A valid pair is applied at once.
    /// </summary>
    private void QuickTravelTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncQuickTravel || !_initialized || HasActiveOperation || QuickTravelCustom.IsChecked != true)
        {
            return;
        }
        _quickTravelEdited = true;
        try
        {
            var value = ReadQuickTravel();
            QuickTravelError.Text = "";
            ApplyQuickTravel(value.X, value.Y);
        }
        catch (ArgumentException exception)
        {
            // On bad input the machine keeps its last applied travel. The error is shown, and the
            // plan is rebuilt right away after the pending refresh is stopped, with the datum
            // kept.
            QuickTravelError.Text = TELVIBEX.Resources.Localization.OperatorErrorText.Format(exception);
            RetainDatumForReplan();
            _refresh.Stop();
            RebuildPlan();
        }
    }
    /// <summary>
    /// Parses both boxes with their field labels, so parse errors name the axis. Zero or a negative
    /// value on either axis throws QuickTravelPositive; for example, X "300" and Y "0" is rejected.
    /// </summary>
    private (double X, double Y) ReadQuickTravel()
    {
        var x = ParseNumber(QuickTravelX.Text, TilingText.T("QuickTravelX"));
        var y = ParseNumber(QuickTravelY.Text, TilingText.T("QuickTravelY"));
        if (x <= 0 || y <= 0)
        {
            throw new ArgumentException(TilingText.T("QuickTravelPositive"));
        }
        return (x, y);
    }
    /// <summary>
    /// Only custom input can be wrong; preset values come from TiledStageTravelPresets.Sizes. This
    /// throws the same exceptions as ReadQuickTravel and returns nothing.
    /// </summary>
    private void ValidateQuickTravel()
    {
        if (QuickTravelCustom.IsChecked == true)
        {
            ReadQuickTravel();
        }
    }
    private void ApplyQuickTravel(double x, double y)
    {
        // Travel within 1e-6 mm on both axes counts as unchanged. The plan is rebuilt, but the
        // preset name, summary and datum are left alone.
        if (Math.Abs(_machine.XReference.TravelMm - x) < 1e-6 && Math.Abs(_machine.YReference.TravelMm - y) < 1e-6)
        {
            _refresh.Stop();
            RebuildPlan();
            return;
        }
        _machine.XReference.TravelMm = x;
        _machine.YReference.TravelMm = y;
        // The grouped parameters no longer match the manufacturer preset.
        _machine.MachinePresetName = null;
        UpdateAxisConfigurationSummary(false);
        // Keeps the captured datum for the replan after the travel change.
        RetainDatumForReplan();
        // Stopping the 250 ms timer first cancels a pending RefreshEditor tick, so it cannot run
        // after this rebuild.
        _refresh.Stop();
        RebuildPlan();
    }
    /// <summary>
    /// Returns null unless the operator touched quick travel since the last sync. Both the original
    /// and applied values are kept, along with the raw text, which may not parse.
    /// </summary>
    private TiledTravelEditorDraft? CaptureQuickTravelDraft() => _quickTravelEdited
        ? new TiledTravelEditorDraft
        {
            OriginalX = _quickTravelOriginalX,
            OriginalY = _quickTravelOriginalY,
            AppliedX = _machine.XReference.TravelMm,
            AppliedY = _machine.YReference.TravelMm,
            XText = QuickTravelX.Text,
            YText = QuickTravelY.Text,
            Custom = QuickTravelCustom.IsChecked == true
        }
        : null;
    private void RestoreQuickTravelDraft(TiledTravelEditorDraft draft)
    {
        // A missing draft, or one whose MatchesMachine check fails, leaves the controls as
        // SyncQuickTravel set them.
        if (draft == null || !draft.MatchesMachine(_machine))
        {
            return;
        }
        _syncQuickTravel = true;
        try
        {
            _quickTravelOriginalX = draft.OriginalX;
            _quickTravelOriginalY = draft.OriginalY;
            QuickTravelX.Text = draft.XText;
            QuickTravelY.Text = draft.YText;
            // Custom is only switched on, never off, so a preset draft leaves the radio chosen by
            // SyncQuickTravel in place.
            if (draft.Custom)
            {
                QuickTravelCustom.IsChecked = true;
            }
            QuickTravelCustomInputs.Visibility = draft.Custom ? Visibility.Visible : Visibility.Collapsed;
            // Marking the editor as edited makes the next CaptureQuickTravelDraft save this state
            // again.
            _quickTravelEdited = true;
        }
        finally { _syncQuickTravel = false; }
    }
    /// <summary>
    /// Rebuilds _machine from the editor draft laid over the incoming settings. The travel,
    /// moving-head and end-position originals are cleared first, so those values come from
    /// settings.
    /// </summary>
    internal void ApplyUpdatedMachineSettings(TiledMarkingSettings settings, bool pauseTileCompensation = false)
    {
        var draft = CaptureEditorDraft();
        // Only the travel preset lives on this surface; the rest of the machine setup wins.
        draft.Travel = null;
        draft.OriginalMovingHead = null;
        draft.OriginalEndPosition = null;
        _machine = draft.ApplyTo(settings);
        // Pausing compensation turns it off outright and clears the suspended flag, so it is not
        // treated as a temporary suspension.
        if (pauseTileCompensation)
        {
            _machine.Split.CompensationEnabled = false;
            _compensationSuspended = false;
        }
        _directionX = _machine.Split.TableDirectionX;
        _directionY = _machine.Split.TableDirectionY;
        // A null MovesHead selects index 1, the same as true.
        MotionLayout.SelectedIndex = _machine.MovesHead != false ? 1 : 0;
        RefreshReferenceRunOptions();
        // The axis settings carry their own capture; a Canvas-restored datum must not override
        // one whose coordinate frame was stored elsewhere.
        if (TiledMarkingDatum.HasConsistentCapture(_machine))
        {
            _datumPosition = _machine.CapturedDatumPosition;
            _datumDeviceId = _machine.CapturedDatumDeviceId;
            _originX = _machine.Split.TableOriginX;
            _originY = _machine.Split.TableOriginY;
            RetainDatumForReplan();
        }
        else
        {
            SetAligned(false);
        }
        UpdateAxisConfigurationSummary(true);
        _refresh.Stop();
        RebuildPlan();
    }
    private readonly HashSet<Key> _heldStageJogKeys = [];
    private readonly HashSet<Key> _pendingStageJogKeys = [];
    /// <summary>
    /// Starts at -1, which is none of the step numbers passed to ShowStep in this code.
    /// </summary>
    private int _highlightedStep = -1;
    /// <summary>
    /// Stores the callbacks and works on settings.Clone() instead of the passed object. Without
    /// editAxisSettings, the dialog's own EditAxisSettings is used.
    /// </summary>
    internal TiledMarkingDialog(IReadOnlyList<TELVIBEXPenGroup> groups, double fieldSize, TiledMarkingSettings settings,
        Func<TiledMarkingSettings, System.Threading.CancellationToken, Task<CC3DXYPosition>> readPosition,
        Func<TiledMarkingPlan, TiledMarkingSettings, bool, Action<int, int>?, System.Threading.CancellationToken, Task> run,
        Action<IReadOnlyList<TELVIBEXPenGroup>> preview,
        Func<TiledMarkingSettings, double, double, System.Threading.CancellationToken, Task<CC3DXYPosition>>? jog = null,
        Action<TiledMarkingPlan, int, TiledMarkingSettings>? planChanged = null,
        Func<TiledMarkingSettings, TiledMarkingSettings>? editAxisSettings = null,
        Func<System.Windows.Window, double>? editLens = null,
        TiledReconnectResumeGate? reconnect = null,
        TiledMarkingPauseGate? pause = null,
        Func<Task>? stopOutput = null) : base(null)
    {
        _groups = groups;
        _fieldSize = fieldSize;
        _readPosition = readPosition;
        _run = run;
        _preview = preview;
        _jog = jog;
        _editLens = editLens;
        _reconnect = reconnect;
        _pause = pause;
        _stopOutput = stopOutput;
        _planChanged = planChanged;
        _machine = settings.Clone();
        _editAxisSettings = editAxisSettings ?? EditAxisSettings;
        // InitializeComponent must run before the named controls, Content and TilePreview are used
        // below.
        InitializeComponent();
        InitializeJogInput();
        InitializePositionHistory();
        ((UIElement)Content).PreviewKeyDown += StageKeyDown;
        TilePreview.TileSelected += SelectTile;
        // The refresh tick stops itself before RefreshEditor, so it fires once per Start. The
        // reconnect timer keeps ticking every 200 ms until it is stopped.
        _refresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _refresh.Tick += (_, _) => { _refresh.Stop(); RefreshEditor(); };
        _reconnectRefresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _reconnectRefresh.Tick += (_, _) => RefreshReconnectState();
        // Fill runs while _initialized is still false, so handlers that check it ignore the
        // control changes Fill makes.
        Fill(settings);
        UpdateAxisConfigurationSummary(true);
        EncoderReadout.Text = TilingText.T("Encoders") + " · " + TilingText.T("NotRead");
        _initialized = true;
        // A dialog restored as aligned opens on step 2; otherwise it starts at step 0.
        ShowStep(_aligned ? 2 : 0);
        RebuildPlan();
        Closing += OnClosing;
        // Both timers are stopped on close so no tick runs against a closed window.
        Closed += (_, _) => { _refresh.Stop(); _reconnectRefresh.Stop(); };
        PreviewKeyDown += (_, e) =>
        {
            if (!MachiningShortcutRouting.AcceptsWindowGesture(e.Key, Keyboard.Modifiers))
            {
                return;
            }
            if (TryRouteStandaloneShortcut(e.Key))
            {
                e.Handled = true;
                return;
            }
            // Escape cancels only while an operation is active, and it does not return, so the
            // F1/F2 check still runs.
            if (e.Key == Key.Escape && HasActiveOperation)
            {
                CancelDockedOperation("Escape");
                e.Handled = true;
            }
            // F1 and F2 are always marked handled here, once they pass the gesture filter.
            if (e.Key is Key.F1 or Key.F2)
            {
                e.Handled = true;
            }
        };
    }
    /// <summary>
    /// Whether the window must not change mode: a preview, marking approach, marking frame, precise
    /// jog, pause supervision, or the reconnect/resume wait owns the planner, the tile
    /// selection, and the machine-coordinate frame, and every one of those is captured when it
    /// starts. <see cref="_cancellation"/> covers marking, because nothing publishes a new output
    /// generation without it: the span between marking completing and the terminal
    /// <c>Rom → PoweredOff</c> transition proving safety is owned by the invocation that returns
    /// that proof, so an already-stopped marking output is still held until then (P1-11, T24 P1-A).
    /// </summary>
    internal bool HasActiveOperation => _cancellation != null || _pause?.IsActive == true
        || _reconnect?.IsWaiting == true || _stopOutputTask is { IsCompleted: false };
    internal void SetNotice(string message)
    {
        // The message is formatted for display first, and that same text is published as failed
        // feedback.
        Status.Text = TELVIBEX.Resources.Localization.OperatorErrorText.ForDisplay(message);
        MarkingOperationFeedback.Publish(Status.Text, failed: true);
    }
    private void SelectTile(int index)
    {
        // Selection is ignored during marking, while the source is invalid, without a plan, or for
        // an index outside the plan's tiles.
        if (_cancellation != null || _sourceInvalid || _plan == null || index < 0 || index >= _plan.Tiles.Count)
        {
            return;
        }
        _selectedTileIndex = index;
        // Column and row are stored in the split, so the selection is saved with the settings and
        // not only by index.
        _machine.Split.SelectedColumn = _plan.Tiles[index].Column;
        _machine.Split.SelectedRow = _plan.Tiles[index].Row;
        // In stationary trial the selected tile changes where the marking lands, so the alignment
        // is dropped.
        if (StationaryTrial.IsChecked == true)
        {
            SetAligned(false);
        }
        // When only the selected block is marked, the plan itself depends on the selection and
        // must be rebuilt. Otherwise the views are only redrawn.
        if (_machine.Split.SelectedBlockOnly)
        {
            RebuildPlan();
            return;
        }
        try
        {
            TilePreview.Update(_plan, _groups, index);
            PublishLayout(index);
            UpdateDockedTiles();
            UpdateTileChoice();
        }
        catch (Exception exception)
        {
            SetFailure(exception);
        }
    }
    private void SplitSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_cancellation != null)
        {
            return;
        }
        try
        {
            // Artwork bounds apply whenever the fixed-workpiece box is not checked; a null
            // IsChecked counts as artwork bounds.
            var artworkBounds = FixedWorkpiece.IsChecked != true;
            var edited = ReadSplit().Clone();
            // The options dialog edits a clone of the current split. The workpiece size falls back
            // to the machine value when positive, then to the plan bounds, then to 0. Tile size
            // counts as automatic only when not set by hand and the mode is FieldSize, or
            // EqualCount with artwork bounds.
            var options = new TiledMarkingOptionsDialog(edited,
                WorkpieceOrPlan(WorkpieceWidth, _machine.WorkpieceWidthMm > 0 ? _machine.WorkpieceWidthMm : _plan?.Bounds.Width ?? 0),
                WorkpieceOrPlan(WorkpieceHeight, _machine.WorkpieceHeightMm > 0 ? _machine.WorkpieceHeightMm : _plan?.Bounds.Height ?? 0),
                _groups, _fieldSize, MotionLayout.SelectedIndex == 1, artworkBounds,
                !_manualTileSize && (_machine.Split.DivisionMode == TileDivisionMode.FieldSize
                                     || (artworkBounds && _machine.Split.DivisionMode == TileDivisionMode.EqualCount)))
            {
                Owner = DialogOwner
            };
            // Changes are applied only when the dialog returns true.
            if (options.ShowDialog())
            {
                ApplySplitOptions(options.EditedConfig, options.EditedUseArtworkBounds,
                    options.EditedWorkpieceWidthMm, options.EditedWorkpieceHeightMm,
                    options.EditedAutomaticTileSize);
            }
        }
        catch (Exception exception)
        {
            SetFailure(exception);
        }
    }
    /// Applies a grouped tiling option set to both the visible editor and the machine settings it
    /// will supply at Mark/Preview time. Every path that mutates Machine's tiling state must call
    /// this so the two representations never drift apart.
    internal void ApplySplitOptions(TiledMarkingConfig options, bool? useArtworkBounds = null,
        double? workpieceWidthMm = null, double? workpieceHeightMm = null,
        bool? automaticTileSize = null)
    {
        // Validation runs before any field changes, so an invalid set throws with the editor
        // untouched.
        options.Validate();
        var current = ReadSplit();
        var next = options.Clone();
        // These remain single-surface properties; a saved value must not erase Machine's editor setting.
        next.StartCorner = current.StartCorner;
        next.WorkpieceCorner = current.WorkpieceCorner;
        next.TableDirectionX = current.TableDirectionX;
        next.TableDirectionY = current.TableDirectionY;
        next.TableOriginReference = current.TableOriginReference;
        next.GridAlignment = current.GridAlignment;
        next.TableOriginX = current.TableOriginX;
        next.TableOriginY = current.TableOriginY;
        next.SelectedColumn = current.SelectedColumn;
        next.SelectedRow = current.SelectedRow;
        next.SelectedBlockOnly = current.SelectedBlockOnly;
        // The whole configs are compared as JSON after the single-surface fields are carried over,
        // so only grouped option edits count as a change.
        var splitChanged = JsonSerializer.Serialize(current) != JsonSerializer.Serialize(next);
        var oldBounds = FixedWorkpiece.IsChecked != true;
        // A null argument keeps the current bounds mode.
        var newBounds = useArtworkBounds ?? oldBounds;
        // A same-size One File edit does not change placement; reinterpreting the selection may.
        // The coordinate-only Tiles editor extends the same rule to the remaining placement fields.
        // Selecting the artwork-bounds radio by itself is an edit even when the
        // recovered cell grid stays identical, because the captured datum and origin were placed
        // under the old bounds.
        var layoutChanged = SplitLayoutSignature(current, oldBounds) != SplitLayoutSignature(next, newBounds);
        var oldWidth = WorkpieceOrPlan(WorkpieceWidth, _machine.WorkpieceWidthMm);
        var oldHeight = WorkpieceOrPlan(WorkpieceHeight, _machine.WorkpieceHeightMm);
        var width = workpieceWidthMm ?? oldWidth;
        var height = workpieceHeightMm ?? oldHeight;
        // Switching the bounds mode always counts. A size change counts only with a fixed
        // workpiece; for example, width 100 to 120 in artwork mode does not.
        var boundsChanged = newBounds != oldBounds
                            || (!newBounds && (width != oldWidth || height != oldHeight));
        // Clearing _initialized makes the change handlers ignore these control writes; the finally
        // restores the previous value even when something throws.
        var initialized = _initialized;
        _initialized = false;
        try
        {
            FixedWorkpiece.IsChecked = !newBounds;
            WorkpieceWidth.Text = width > 0 ? N(width) : "";
            WorkpieceHeight.Text = height > 0 ? N(height) : "";
            _machine.UseArtworkBounds = newBounds;
            _machine.WorkpieceWidthMm = width;
            _machine.WorkpieceHeightMm = height;
            if (automaticTileSize.HasValue)
            {
                _manualTileSize = !automaticTileSize.Value;
            }
            // With automatic sizing and a known lens field, an overlap more than 1e-6 away from
            // DerivedMargin on either axis marks the margin as set by hand.
            if (automaticTileSize == true && _fieldSize > 0
                && (Math.Abs(options.OverlapX - DerivedMargin()) > 1e-6 || Math.Abs(options.OverlapY - DerivedMargin()) > 1e-6))
            {
                _manualMargin = true;
            }
            if (splitChanged)
            {
                if (automaticTileSize == null)
                {
                    // When the caller gives no tile-size mode, a new tile size or a switch to
                    // fixed size marks the size as manual. The |= never clears an existing manual
                    // flag.
                    _manualTileSize |= options.TileWidthMm != current.TileWidthMm
                                       || options.TileHeightMm != current.TileHeightMm
                                       || options.DivisionMode == TileDivisionMode.FixedSize;
                }
                // The manual-margin flag is sticky in the same way: once set, it stays set.
                _manualMargin = _manualMargin || options.OverlapX != current.OverlapX || options.OverlapY != current.OverlapY;
                _machine.Split = next;
                // A new split clears any suspension of compensation.
                _compensationSuspended = false;
                StartCorner.SelectedIndex = (int)next.GetPlatformStartCorner();
                Snake.IsChecked = options.SnakeOrder;
                TileWidth.Text = N(options.TileWidthMm);
                TileHeight.Text = N(options.TileHeightMm);
                MarginX.Text = N(options.OverlapX);
                MarginY.Text = N(options.OverlapY);
                RefreshReferenceSplitOptions();
            }
        }
        finally { _initialized = initialized; }
        // Placement is unchanged, so the datum is not retained. A changed split still rebuilds the
        // plan; otherwise only the summary, guide and layout are refreshed.
        if (!layoutChanged && !boundsChanged)
        {
            if (splitChanged)
            {
                RebuildPlan();
            }
            else
            {
                UpdateSplitSummary();
                UpdateGuidePresentation();
                if (_plan != null)
                {
                    PublishLayout(_selectedTileIndex);
                }
            }
            return;
        }
        // A layout or bounds change stops any pending refresh and keeps the datum before the
        // rebuild.
        _refresh.Stop();
        RetainDatumForReplan();
        RebuildPlan();
    }
}
