/*
 * Lets the tiling dialog be re-hosted as a docked panel. CreateDockedContent moves the window's
 * grid out of the window, rearranges the summaries and buttons, and returns a UserControl for the
 * host to show. InvalidateDockedArtwork marks the artwork stale, cancels any running operation and
 * restarts the _refresh timer. RefreshEditor then either rebuilds the plan or asks the host to
 * reload artwork, which arrives through UpdateDockedArtwork. TryCloseDocked will not close while
 * an operation runs; otherwise it keeps a draft that RestoreEditorDraft can apply later. Axis
 * settings open as a second panel stacked in the same host grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using XDWindow = System.Windows.Window;

namespace TELVIBEX.Window;

public sealed partial class TiledMarkingDialog : Dialog
{
    /// <summary>
    /// Interval of _jogChordTimer, in milliseconds.
    /// </summary>
    const int JogChordMilliseconds = 80;
    DispatcherTimer _jogChordTimer = new() { Interval = TimeSpan.FromMilliseconds(JogChordMilliseconds) };
    FrameworkElement _jogInputRoot;
    XDWindow _jogInputHost;
    bool _jogGestureConsumed, _keyboardJogDispatch, _jogFocusTransfer, _jogContextMenuOpen;
    long _jogChordStartedAt;
    CancellationTokenSource _keyboardJogCancellation;
    bool _positionHistoryClosed;
    bool? _lastActionPresentationActive;

    bool _standaloneLayout;
    TiledMarkingEditorDraft _referenceRestoredDraft;
    ComboBox _referenceDivision;
    ComboBox _referencePrimary, _referenceObject;
    TextBox _referenceColumns, _referenceRows;
    FrameworkElement _referenceCounts;
    bool _referenceSyncing, _changingReferenceMode;

    CheckBox _referenceMovingHead;
    ComboBox _referenceEndPosition;
    bool? _referenceOriginalMovingHead;
    int? _referenceOriginalEndPosition;
    bool _positionAdvanceDefaulted;
    string _cancelReason, _runId;
    int _lastRunTile;
    string _lastGateStatus;
    Task _stopOutputTask;
    bool _isRunningJob;

    bool _syncQuickTravel, _quickTravelEdited;
    double _quickTravelOriginalX, _quickTravelOriginalY;
    IReadOnlyList<TELVIBEXPenGroup> _groups;
    double _fieldSize;
    readonly Func<XDWindow, double> _editLens;
    readonly Func<TiledMarkingSettings, CancellationToken, Task<TELVIBEX.Laser.Protocol.CC3D.CC3DXYPosition>> _readPosition;
    readonly Func<TiledMarkingPlan, TiledMarkingSettings, bool, Action<int, int>, CancellationToken, Task> _run;
    readonly Action<IReadOnlyList<TELVIBEXPenGroup>> _preview;
    readonly Func<TiledMarkingSettings, double, double, CancellationToken, Task<TELVIBEX.Laser.Protocol.CC3D.CC3DXYPosition>> _jog;
    readonly Action<TiledMarkingPlan, int, TiledMarkingSettings> _planChanged;
    TiledMarkingSettings _machine;
    readonly Func<TiledMarkingSettings, TiledMarkingSettings> _editAxisSettings;
    double _originX, _originY;
    int _directionX, _directionY;
    bool _manualTileSize, _manualMargin, _applyingPolicy, _gridAlignmentReplaced, _compensationSuspended;
    bool _aligned;
    bool _axisSetupPauseCompensation;
    TELVIBEX.Laser.Protocol.CC3D.CC3DXYPosition? _datumPosition;
    string _datumDeviceId;
    bool _adoptingPreparedStart;
    bool _selectFirstBlock;
    /// <summary>
    /// Calling Stop then Start on this timer restarts its full 180 ms interval, so a burst of
    /// artwork invalidations keeps pushing the refresh back.
    /// </summary>
    readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMilliseconds(180) };
    readonly DispatcherTimer _reconnectRefresh = new() { Interval = TimeSpan.FromMilliseconds(180) };
    readonly TiledReconnectResumeGate _reconnect;
    readonly TiledMarkingPauseGate _pause;
    readonly Func<Task> _stopOutput;
    TiledMarkingPlan _plan;
    CancellationTokenSource _cancellation;
    int _step, _selectedTileIndex;
    bool _initialized;
    string _evidencePath;
    bool _updatingTileChoice, _updatingDockTiles;

    bool _sourceInvalid;
    bool _dockDisposed;
    TiledDeviceSetupDialog _dockedAxis;
    ComboBox _dockTileChoice;
    StackPanel _dockTilePicker;
    internal FrameworkElement DockedContent { get; private set; }
    System.Action _dockClose, _reloadArtwork;
    Grid _dockHost;
    internal TiledMarkingEditorDraft ClosedEditorDraft { get; private set; }
    /// <summary>
    /// When docked, the window's content has been moved into the host panel, so child dialogs are
    /// owned by the host window instead of this hidden window.
    /// </summary>
    XDWindow DialogOwner => DockedContent == null || _standaloneLayout ? this : Owner;

    /// <summary>
    /// Works only once per dialog: it takes the window's Grid content, so a second call would find
    /// Content null and the cast would fail.
    /// </summary>
    internal FrameworkElement CreateDockedContent(Action close, Action reload)
    {
        _dockClose = close;
        _reloadArtwork = reload;
        MarkingFeedbackVisibility.Attach(Status);
        // Content must be cleared before the grid goes into _dockHost, because a WPF element can
        // have only one logical parent.
        var original = (Grid)Content;
        Content = null;
        original.Margin = new Thickness(10);
        original.Background = MachiningPanelStyle.Surface;
        // Zero-width preview and splitter columns plus the collapsed card hide the plan preview,
        // leaving the settings column to fill the panel.
        SettingsBody.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        var previewColumn = SettingsBody.ColumnDefinitions[1];
        var splitColumn = SettingsBody.ColumnDefinitions[2];
        splitColumn.Width = previewColumn.Width = new GridLength(0);
        PlanPreviewCard.Visibility = Visibility.Collapsed;
        var split = new StackPanel();
        var moved = new[] { PlanSummary, SplitAutoSummary };
        // Both items are detached from their old panels before any is added, since adding an
        // element that still has a parent throws.
        foreach (var item in moved) ((Panel)item.Parent).Children.Remove(item);
        foreach (var item in moved) split.Children.Add(item);
        PlanSummary.Margin = new Thickness(0);
        FieldSummary.Margin = new Thickness(0, 4, 0, 0);
        TravelSummary.Margin = new Thickness(0, 2, 0, 0);
        PlanSummary.FontSize = 15;
        SplitAutoSummary.Margin = new Thickness(0, 4, 0, 0);
        FieldSummary.FontWeight = FontWeights.Normal;
        _dockTileChoice = new ComboBox { Padding = new Thickness(6) };
        AutomationProperties.SetAutomationId(_dockTileChoice, "TilingSelectedTile");
        // _updatingDockTiles is set while UpdateDockedTiles fills the list, so filling it does not
        // feed back into SelectTile; index -1 (no selection) is ignored.
        _dockTileChoice.SelectionChanged += (_, _) =>
        {
            if (!_updatingDockTiles && _dockTileChoice.SelectedIndex >= 0) SelectTile(_dockTileChoice.SelectedIndex);
        };
        _dockTilePicker = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        _dockTilePicker.Children.Add(new TextBlock { Text = TilingText.T("PickTile"), Foreground = MachiningPanelStyle.Hint, Margin = new Thickness(0, 0, 0, 4) });
        _dockTilePicker.Children.Add(_dockTileChoice);
        split.Children.Add(_dockTilePicker);
        // Does nothing until a plan exists; RebuildPlan paths fill the picker later.
        UpdateDockedTiles();
        ((Panel)SplitStep).Children.Insert(((Panel)SplitStep).Children.IndexOf(SplitModeSummary), new Border
        {
            Child = split,
            Background = MachiningPanelStyle.Surface,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 10),
            Margin = new Thickness(0, 0, 0, 10)
        });
        // The buttons are copied into an array before their panel is cleared, and CloseButton is
        // put first so it leads the wrapped row.
        var buttons = ((Panel)NavigationButtons).Children.Cast<Button>().Prepend(CloseButton).ToArray();
        ((Panel)NavigationButtons).Children.Clear();
        ((Panel)SettingsFooter).Children.Clear();
        var commands = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var item in buttons)
        {
            item.Margin = new Thickness(4, 4, 0, 0);
            commands.Children.Add(item);
        }
        ((Panel)SettingsFooter).Children.Add(commands);
        MachiningPanelStyle.Apply(original);
        _dockHost = new Grid { Background = MachiningPanelStyle.Surface };
        _dockHost.Children.Add(original);
        // Escape is consumed only while an operation is active; otherwise it passes on to the
        // host.
        _dockHost.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && HasActiveOperation)
            {
                CancelDockedOperation("Escape");
                e.Handled = true;
            }
        };
        var content = new UserControl { Content = _dockHost };
        AutomationProperties.SetName(content, TilingText.T("Title"));
        AutomationProperties.SetAutomationId(content, "TiledMarkingPanel");
        DockedContent = content;
        UpdateWorkflowGuidance();
        _reconnectRefresh.Start();
        return content;
    }

    /// <summary>
    /// Labels are one-based: a tile at column 0, row 2 is shown with the numbers 1 and 3. The guard
    /// flag stops the index assignment from calling SelectTile back.
    /// </summary>
    void UpdateDockedTiles()
    {
        if (_dockTileChoice == null || _plan == null) return;
        _updatingDockTiles = true;
        try
        {
            _dockTileChoice.ItemsSource = _plan.Tiles.Select(t => TilingText.F("SelectedCell", t.Column + 1, t.Row + 1)).ToArray();
            _dockTileChoice.SelectedIndex = _selectedTileIndex;
        }
        finally
        {
            _updatingDockTiles = false;
        }
    }

    internal void InvalidateDockedArtwork(string reason = null)
    {
        // A disposed or never-docked panel ignores invalidation. Calls from other threads are
        // re-posted to the dispatcher so the UI is touched only on its own thread.
        if (DockedContent == null || _dockDisposed) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => InvalidateDockedArtwork(reason));
            return;
        }
        // Only the first invalidation is logged; later ones arrive while _sourceInvalid is already
        // true.
        if (!_sourceInvalid) HardwareRuntimeLog.Write("UI.Tiling.ArtworkInvalidated", reason, new Dictionary<string, object>
        {
            ["activeOperation"] = _cancellation != null
        });
        _sourceInvalid = true;
        // An already-sent dark run or mark must be stopped when artwork changes underneath it.
        if (HasActiveOperation) CancelDockedOperation("artwork: " + reason);
        RetainDatumForReplan();
        Status.Text = TilingText.T("PanelArtworkChanged");
        // Both run buttons stay disabled here so nothing can be sent from a plan built on the old
        // artwork.
        DarkRunButton.IsEnabled = MarkButton.IsEnabled = false;
        _refresh.Stop();
        _refresh.Start();
    }

    /// <summary>
    /// With valid artwork it only rebuilds the plan. With stale artwork it asks the host to reload,
    /// but not while an operation or the launch gate is active.
    /// </summary>
    void RefreshEditor()
    {
        if (!_sourceInvalid)
        {
            RebuildPlan();
            return;
        }
        if (_dockDisposed || _reloadArtwork == null) return;
        if (_cancellation != null || TELVIBEX.Common.LaserOperationLaunchGate.IsHeld)
        {
            // Restarting the timer retries the reload after the next interval instead of dropping
            // it.
            _refresh.Start();
            return;
        }
        try
        {
            _reloadArtwork();
        }
        catch (Exception exception)
        {
            // A failed reload is shown through SetFailure rather than escaping from the timer
            // callback.
            SetFailure(exception);
        }
    }

    internal void UpdateDockedArtwork(IReadOnlyList<TELVIBEX.Core.Laser.TELVIBEXPenGroup> groups)
    {
        // Artwork is not swapped while _cancellation shows an operation in progress; a null list
        // is replaced by an empty one.
        if (_dockDisposed || _cancellation != null) return;
        _groups = groups ?? Array.Empty<TELVIBEX.Core.Laser.TELVIBEXPenGroup>();
        _sourceInvalid = false;
        // Stopping the timer prevents a pending refresh from asking for a reload that has just
        // been delivered.
        _refresh.Stop();
        RebuildPlan();
    }

    /// <summary>
    /// Returns false after requesting cancellation when an operation is active, so the caller must
    /// try again once it ends. The draft is captured before disposal so EditorDraft can still
    /// return it.
    /// </summary>
    internal bool TryCloseDocked()
    {
        if (_dockDisposed) return true;
        if (HasActiveOperation)
        {
            CancelDockedOperation();
            return false;
        }
        ClosedEditorDraft = CaptureEditorDraft();
        _dockDisposed = true;
        _refresh.Stop();
        _dockedAxis?.Close();
        _dockedAxis = null;
        Close();
        return true;
    }

    internal TiledMarkingSettings DockedDraft() => ReadSettings(false);

    /// <summary>The panel's draft: the one kept when it closed, else the editor as it stands.</summary>
    internal TiledMarkingEditorDraft EditorDraft => ClosedEditorDraft ?? CaptureEditorDraft();

    internal TiledMarkingEditorDraft CaptureEditorDraft()
    {
        TiledMarkingSettings settings;
        // If the fields don't parse, the machine profile is used instead, while the raw texts
        // below still keep what the user typed.
        try { settings = ReadSettings(false); }
        catch (ArgumentException) { settings = _machine.Clone(); }
        settings.ManualTileSize = _manualTileSize;
        settings.UseLensFieldByDefault = !_manualTileSize;
        var draft = new TiledMarkingEditorDraft { Settings = settings, Step = _step, Travel = CaptureQuickTravelDraft() };
        draft.OriginalMovingHead = _referenceOriginalMovingHead;
        draft.OriginalEndPosition = _referenceOriginalEndPosition;
        if (_referenceMovingHead != null) draft.Settings.GantryMovesHead = _referenceMovingHead.IsChecked == true;
        // The reference controls exist only when _referenceDivision is set. Casting SelectedIndex
        // to the enums relies on the combo items following enum order; DivisionMode comes from
        // _machine, not from a control.
        if (_referenceDivision != null)
        {
            draft.EqualColumnsText = _referenceColumns.Text;
            draft.EqualRowsText = _referenceRows.Text;
            draft.Settings.Split.DivisionMode = _machine.Split.DivisionMode;
            draft.Settings.Split.PrimaryAxis = (TilePrimaryAxis)_referencePrimary.SelectedIndex;
            draft.Settings.Split.ObjectMode = (TileObjectMode)_referenceObject.SelectedIndex;
        }
        // These names must match named elements; FindName returns null otherwise and the cast or
        // property access fails.
        foreach (var name in new[] { "WorkpieceWidth", "WorkpieceHeight", "TileWidth", "TileHeight", "MarginX", "MarginY", "JogStep" })
            draft.Text[name] = ((TextBox)FindName(name)).Text;
        foreach (var name in new[] { "Snake", "StationaryTrial", "FirstTileAtCurrent", "FixedWorkpiece" })
            draft.Flags[name] = ((CheckBox)FindName(name)).IsChecked;
        foreach (var name in new[] { "WorkpieceCorner", "StartCorner" })
            draft.Choices[name] = ((ComboBox)FindName(name)).SelectedIndex;
        return draft;
    }

    internal void RestoreEditorDraft(TiledMarkingEditorDraft draft)
    {
        _referenceRestoredDraft = draft;
        // _initialized stays false while controls are written and is set back in the finally block
        // even if a lookup throws.
        _initialized = false;
        try
        {
            foreach (var pair in draft.Text)
                if (draft.Settings.ManualTileSize || pair.Key is not ("TileWidth" or "TileHeight"))
                    ((TextBox)FindName(pair.Key)).Text = pair.Value;
            foreach (var pair in draft.Flags) ((CheckBox)FindName(pair.Key)).IsChecked = pair.Value;
            foreach (var pair in draft.Choices) ((ComboBox)FindName(pair.Key)).SelectedIndex = pair.Value;
            RestoreQuickTravelDraft(draft.Travel);
            ForceFirstBlockMode();
            SuspendCompensationForReference();
            _manualTileSize = draft.Settings.ManualTileSize;
            // The saved datum is reused only when it was captured and the coordinate system
            // matches the current machine; otherwise alignment is cleared.
            if (TiledMarkingDatum.SameCoordinateSystem(draft.Settings, _machine) &&
                draft.Settings.CapturedDatumPosition is TELVIBEX.Laser.Protocol.CC3D.CC3DXYPosition datum)
            {
                _datumPosition = datum;
                _originX = draft.Settings.Split.TableOriginX;
                _originY = draft.Settings.Split.TableOriginY;
                _datumDeviceId = draft.Settings.CapturedDatumDeviceId;
                SetAligned(true);
            }
            else SetAligned(false);
        }
        finally { _initialized = true; }
        // Any pending refresh is dropped because the plan is rebuilt directly below.
        _refresh.Stop();
        ShowStep(draft.Step);
        RebuildPlan();
    }

    /// <summary>
    /// Besides cancelling the token, a paused run or one waiting on reconnect also gets a
    /// stop-output call. A new call starts only when no earlier one is still running, so repeated
    /// cancels don't stack.
    /// </summary>
    internal void CancelDockedOperation(string reason = "cancel requested")
    {
        if (!HasActiveOperation) return;
        _cancelReason = reason;
        HardwareRuntimeLog.Write("UI.Tiling.CancelRequested", reason);
        _cancellation?.Cancel();
        if (_stopOutput != null && ((_pause?.IsActive ?? false) || (_reconnect?.IsWaiting ?? false)) &&
            (_stopOutputTask?.IsCompleted ?? true)) _stopOutputTask = StopOutputAsync();
    }

    async Task StopOutputAsync()
    {
        // Errors from stopping output are reported through SetFailure instead of leaving a faulted
        // task that no one awaits.
        try { await _stopOutput(); }
        catch (Exception exception) { SetFailure(exception); }
    }

    /// <summary>
    /// Keyboard runs are ignored, returning a completed task, while the axis panel is open or the
    /// docked panel is hidden.
    /// </summary>
    internal Task RunDockedShortcutAsync(bool preview) => _dockedAxis == null && DockedContent?.IsVisible == true ? RunAsync(preview) : Task.CompletedTask;

    private void ShowDockedAxisSettings(TiledMarkingSettings draft)
    {
        // The original settings grid is always child 0 of _dockHost; the axis panel is added as
        // child 1 and removed by index on close.
        var original = ((Panel)_dockHost).Children[0];
        var originalVisibility = original.Visibility;
        double scrollOffset = InputsScroll.VerticalOffset;
        _dockedAxis = new TiledDeviceSetupDialog(
            draft,
            _readPosition,
            _jog == null ? null : (settings, dx, dy, token) => _jog(settings, dx, dy, token),
            _fieldSize,
            _editLens == null ? null : window => _editLens(window))
        { Owner = DialogOwner };
        var content = _dockedAxis.CreateDockedContent(
            profile =>
            {
                // The applied profile becomes the machine settings, and the fields are written
                // only after initialization. Invariant culture keeps the decimal point, so 12.5 is
                // written as "12.5" in any locale.
                _machine = profile;
                if (_initialized)
                {
                    FixedWorkpiece.IsChecked = !profile.UseArtworkBounds;
                    WorkpieceWidth.Text = profile.WorkpieceWidthMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    WorkpieceHeight.Text = profile.WorkpieceHeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    TileWidth.Text = profile.Split.TileWidthMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    TileHeight.Text = profile.Split.TileHeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // The combo item order must follow the TileStartCorner enum order.
                    WorkpieceCorner.SelectedIndex = (int)profile.Split.WorkpieceCorner;
                }
                UpdateAxisConfigurationSummary();
                ShowStep(_step);
            },
            () =>
            {
                ((Panel)_dockHost).Children.RemoveAt(1);
                // Visibility and scroll offset captured before opening are restored so the user
                // returns to the same place.
                original.Visibility = originalVisibility;
                InputsScroll.ScrollToVerticalOffset(scrollOffset);
                _dockedAxis = null;
                ShowStep(_step);
            });
        original.Visibility = Visibility.Collapsed;
        ((Panel)_dockHost).Children.Add(content);
    }
}
