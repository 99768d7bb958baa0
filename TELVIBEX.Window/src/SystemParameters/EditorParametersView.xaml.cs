/*
 * Editor options page with object-info, ruler, grid/nudge and storage tabs. The constructor loads
 * the saved editor defaults and takes starting values from the open workspace, or from those
 * defaults when no workspace is open; it fills the controls and keeps the starting values in
 * readonly fields as the baseline. CapturePendingEdits validates every text input and writes only
 * the differences into the session's edit record. It then lets the hosted storage view capture its
 * own edits, and keeps a new defaults record in PendingDefaults only if its encoding differs from
 * the loaded one. The click handlers and capture do nothing once the session is closed.
 */
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Presentation;
using Color = TELVIBEX.Common.Color;

namespace TELVIBEX.Window.SystemParameters;

public partial class EditorParametersView : UserControl
{
    private readonly WorkspaceOptionsSession _session;
    /// <summary>
    /// Copy of the loaded defaults; new defaults are built from it and their encoding is compared
    /// against it.
    /// </summary>
    private readonly WorkspaceEditingDefaults _saved;
    /// <summary>
    /// Set when loading defaults failed; the save-as-default boxes are then disabled and capture
    /// never produces PendingDefaults.
    /// </summary>
    private readonly bool _defaultsUnavailable;
    private readonly OptionsNumberInput _infoDelay;
    private readonly OptionsNumberInput _infoDuration;
    /// <summary>
    /// Starting values for this field and those below, compared against the controls at capture to
    /// decide what changed.
    /// </summary>
    private readonly bool _infoEnabled, _infoShade;
    private readonly int _delay, _duration;
    private readonly Color _initialInfoBackground;
    /// <summary>
    /// Current tooltip color, changed by SetObjectInfoColor and compared with
    /// _initialInfoBackground to detect a change.
    /// </summary>
    private Color _infoBackground;
    private readonly OptionsNumberInput _gridX, _gridY, _nudgeX, _nudgeY;
    private readonly bool _ruler, _grid, _lock, _nudge, _auto;
    private readonly Workspace.RulerUnits _unit;
    private readonly double _gx, _gy, _nx, _ny;
    internal AutoBackupParametersView Storage { get; }
    /// <summary>
    /// Defaults to write after a successful capture, or null when nothing differs from what was
    /// loaded or defaults could not be read.
    /// </summary>
    internal WorkspaceEditingDefaults? PendingDefaults { get; private set; }

    internal EditorParametersView(WorkspaceOptionsSession session, ApplicationOptionsSession application)
    {
        WorkspaceEditingDefaults saved;
        try { saved = application.LoadEditorDefaults(); }
        // Environment/permission or legacy file problems must not lock customers out of opening a workspace.
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        { saved = new(); _defaultsUnavailable = true; }
        _session = session;
        _saved = saved.Copy();
        InitializeComponent();
        Storage = new(session, application);
        StorageHost.Content = Storage;
        if (_defaultsUnavailable)
        {
            DefaultReadError.Visibility = Visibility.Visible;
            SaveRulerDefault.IsEnabled = SaveGridNudgeDefault.IsEnabled = SaveObjectInfoDefault.IsEnabled = false;
        }
        var workspace = session.Workspace;
        // Each setting comes from the open workspace, or from the saved defaults when no workspace
        // is open.
        _infoEnabled = workspace?.ObjectInfoEnabled ?? saved.ObjectInfoEnabled;
        _infoShade = workspace?.ObjectInfoShade ?? saved.ObjectInfoShade;
        _delay = workspace?.ObjectInfoDelayMs ?? saved.ObjectInfoDelayMs;
        _duration = workspace?.ObjectInfoDurationMs ?? saved.ObjectInfoDurationMs;
        _infoBackground = _initialInfoBackground = workspace?.ObjectInfoBackground ?? saved.ObjectInfoBackground;
        EnableObjectInfo.IsChecked = _infoEnabled;
        ObjectInfoShade.IsChecked = _infoShade;
        // Delay accepts whole milliseconds from 0 to 1,000,000; the duration below must be at
        // least 1.
        _infoDelay = new(ObjectInfoDelay, _delay, "F0", v => v == Math.Truncate(v) && v is >= 0 and <= 1_000_000);
        _infoDuration = new(ObjectInfoDuration, _duration, "F0", v => v == Math.Truncate(v) && v is >= 1 and <= 1_000_000);
        ObjectInfoColorSwatch.Background = new SolidColorBrush(_infoBackground.ToWpfColor());
        SaveObjectInfoDefault.IsChecked = saved.SaveObjectInfoAsDefault;
        _ruler = workspace?.RulersVisible ?? saved.RulersVisible;
        _unit = workspace?.RulerUnit ?? saved.RulerUnit;
        _grid = workspace?.GridEnabled ?? saved.GridEnabled;
        // Grid snap and auto-scale come from the controller, not the workspace; with no controller
        // auto-scale starts checked and its box is disabled.
        _lock = session.Controller?.GridSnapEnabled ?? saved.GridSnapEnabled;
        _nudge = workspace?.KeyboardNudgeEnabled ?? saved.NudgeEnabled;
        _gx = workspace?.GridStepX ?? saved.GridX;
        _gy = workspace?.GridStepY ?? saved.GridY;
        _nx = workspace?.EffectiveNudgeX ?? saved.NudgeX;
        _ny = workspace?.EffectiveNudgeY ?? saved.NudgeY;
        _auto = session.Controller?.AutoScaleGrid ?? true;
        EnableRuler.IsChecked = _ruler;
        RulerUnit.SelectedValue = _unit;
        EnableGrid.IsChecked = _grid;
        GridLock.IsChecked = _lock;
        EnableNudge.IsChecked = _nudge;
        AutoScaleGrid.IsChecked = _auto;
        AutoScaleGrid.IsEnabled = session.Controller != null;
        _gridX = Number(GridX, _gx); _gridY = Number(GridY, _gy);
        _nudgeX = Number(NudgeX, _nx); _nudgeY = Number(NudgeY, _ny);
        SaveRulerDefault.IsChecked = saved.SaveRulerAsDefault;
        SaveGridNudgeDefault.IsChecked = saved.SaveGridNudgeAsDefault;
    }

    private void ObjectInfoTime_OnClick(object sender, RoutedEventArgs e)
    {
        // Button tags start with the target box's name and end in '+' to step up; any other ending
        // steps down.
        if (_session.Closed is false && sender is FrameworkElement { Tag: string tag })
        {
            bool delay = tag.StartsWith(nameof(ObjectInfoDelay), StringComparison.Ordinal);
            // Invalid text in the box stops the step; a null capture falls back to the starting
            // value as the base.
            if (!(delay ? _infoDelay : _infoDuration).Capture(out var v)) return;
            // Widened to long before the step is added, then clamped: a delay of 0 stepped down
            // gives -1, clamped back to 0; the duration floor is 1.
            long next = Math.Clamp((long)(int)(v ?? (delay ? _delay : _duration)) + (tag.EndsWith('+') ? 1 : -1), delay ? 0 : 1, 1_000_000);
            (delay ? ObjectInfoDelay : ObjectInfoDuration).Text = next.ToString(CultureInfo.InvariantCulture);
        }
    }
    internal void SetObjectInfoColor(Color color)
    {
        // Ignored once the session is closed; otherwise updates the current color and the swatch.
        if (_session.Closed) return;
        _infoBackground = color;
        ObjectInfoColorSwatch.Background = new SolidColorBrush(color.ToWpfColor());
    }
    private void ObjectInfoColor_OnClick(object sender, RoutedEventArgs e)
    {
        // Channels are stored as 0-1 fractions and scaled to 0-255 for the dialog, e.g. 0.5 gives
        // 127.5, rounded to 128.
        if (_session.Closed) return; using System.Windows.Forms.ColorDialog dialog = new()
        {
            FullOpen = true,
            Color = System.Drawing.Color.FromArgb((int)Math.Round(_infoBackground.Red * 255), (int)Math.Round(_infoBackground.Green * 255), (int)Math.Round(_infoBackground.Blue * 255))
        };
        // Closed is checked again after the modal dialog returns; the chosen bytes are divided by
        // 255 to get fractions back.
        if (dialog.ShowDialog() is System.Windows.Forms.DialogResult.OK && _session.Closed is false)
            SetObjectInfoColor(new(dialog.Color.R / 255f, dialog.Color.G / 255f, dialog.Color.B / 255f));
    }
    /// <summary>
    /// Grid and nudge steps show three decimals and must round to above zero at that precision, so
    /// 0.0004 is rejected and 0.002 accepted.
    /// </summary>
    private static OptionsNumberInput Number(TextBox box, double value)
        => new(box, value, "F3", candidate => Math.Round(candidate, 3) > 0);
    /// <summary>
    /// Tab indices used here: 1 grid/nudge, 2 object info, 3 storage.
    /// </summary>
    internal void ShowGridNudge() => EditingTabs.SelectedIndex = 1;
    internal void ShowStorage() => EditingTabs.SelectedIndex = 3;
    internal bool CapturePendingEdits()
    {
        if (_session.Closed) return false;
        // Non-short-circuit & so every input is captured even after one fails; any failure opens
        // the grid/nudge tab and aborts.
        if (!(_gridX.Capture(out var gx) & _gridY.Capture(out var gy) &
              _nudgeX.Capture(out var nx) & _nudgeY.Capture(out var ny)))
        { EditingTabs.SelectedIndex = 1; return false; }
        if (!(_infoDelay.Capture(out var infoDelay) & _infoDuration.Capture(out var infoDuration)))
        { EditingTabs.SelectedIndex = 2; return false; }
        // infoChanged covers the numbers, toggles and color; it is only used to decide whether to
        // refresh the saved object-info defaults.
        bool info = EnableObjectInfo.IsChecked == true, infoChanged = infoDelay.HasValue || infoDuration.HasValue || info != _infoEnabled ||
            ObjectInfoShade.IsChecked == true != _infoShade || !Equals(_infoBackground, _initialInfoBackground);
        var unit = (Workspace.RulerUnits)RulerUnit.SelectedValue;
        bool ruler = EnableRuler.IsChecked == true;
        bool grid = EnableGrid.IsChecked == true;
        bool locking = GridLock.IsChecked == true;
        bool nudge = EnableNudge.IsChecked == true;
        bool rulerChanged = ruler != _ruler || unit != _unit;
        bool gridChanged = gx.HasValue || gy.HasValue || nx.HasValue || ny.HasValue ||
            grid != _grid || locking != _lock || nudge != _nudge;
        // Workspace edits use null for unchanged, so only settings that differ from their starting
        // value are applied.
        if (_session.Workspace is not null)
        {
            var edit = _session.Edit;
            edit.ObjectInfoEnabled = info == _infoEnabled ? null : info;
            edit.ObjectInfoShade = ObjectInfoShade.IsChecked == true == _infoShade ? null : ObjectInfoShade.IsChecked == true;
            edit.ObjectInfoDelayMs = infoDelay is { } id ? (int)id : null;
            edit.ObjectInfoDurationMs = infoDuration is { } iduration ? (int)iduration : null;
            edit.ObjectInfoBackground = Equals(_infoBackground, _initialInfoBackground) ? null : _infoBackground;
            edit.Page.RulerUnit = unit == _unit ? null : unit;
            edit.RulersVisible = ruler == _ruler ? null : ruler;
            // The captured grid and nudge values are already nullable and go in unchanged.
            edit.Page.GridX = gx;
            edit.Page.GridY = gy;
            edit.Page.NudgeX = nx;
            edit.Page.NudgeY = ny;
            edit.GridEnabled = grid == _grid ? null : grid;
            edit.GridSnapEnabled = locking == _lock ? null : locking;
            edit.KeyboardNudgeEnabled = nudge == _nudge ? null : nudge;
            // Auto-scale is recorded on the session itself rather than on the edit record.
            _session.AutoScaleGrid = AutoScaleGrid.IsChecked == _auto ? null : AutoScaleGrid.IsChecked;
        }
        // Storage captures after the workspace edits are written; its failure switches to the
        // storage tab.
        if (!Storage.CapturePendingEdits()) { ShowStorage(); return false; }
        // With unreadable defaults the workspace edits still succeed, but no defaults are
        // proposed.
        if (_defaultsUnavailable) { PendingDefaults = null; return true; }
        var defaults = _saved.Copy(); defaults.SaveObjectInfoAsDefault = SaveObjectInfoDefault.IsChecked ?? false;
        // A section's saved values are replaced only if its box is checked and either a setting
        // changed or the box was just checked; e.g. checking the ruler box without touching the
        // ruler writes the current ruler values.
        if (defaults.SaveObjectInfoAsDefault && (infoChanged || !_saved.SaveObjectInfoAsDefault))
        { defaults.ObjectInfoEnabled = info; defaults.ObjectInfoShade = ObjectInfoShade.IsChecked == true;
          defaults.ObjectInfoDelayMs = infoDelay is { } defaultDelay ? (int)defaultDelay : _delay;
          defaults.ObjectInfoDurationMs = infoDuration is { } defaultDuration ? (int)defaultDuration : _duration;
          defaults.ObjectInfoBackground = _infoBackground; }
        defaults.SaveRulerAsDefault = SaveRulerDefault.IsChecked ?? false;
        defaults.SaveGridNudgeAsDefault = SaveGridNudgeDefault.IsChecked ?? false;
        if (defaults.SaveRulerAsDefault && (rulerChanged || !_saved.SaveRulerAsDefault))
        { defaults.RulersVisible = ruler; defaults.RulerUnit = unit; }
        if (defaults.SaveGridNudgeAsDefault && (gridChanged || !_saved.SaveGridNudgeAsDefault))
        { defaults.GridEnabled = grid; defaults.GridSnapEnabled = locking; defaults.NudgeEnabled = nudge;
          // Unchanged steps fall back to their starting values; all four are rounded to three
          // decimals to match the input precision.
          defaults.GridX = Math.Round(gx ?? _gx, 3); defaults.GridY = Math.Round(gy ?? _gy, 3);
          defaults.NudgeX = Math.Round(nx ?? _nx, 3); defaults.NudgeY = Math.Round(ny ?? _ny, 3); }
        // Any validation failure aborts; failures whose parameter name begins with ObjectInfo also
        // open that tab.
        try { defaults.Validate(); }
        catch (ArgumentException error)
        { if (error.ParamName?.StartsWith("ObjectInfo", StringComparison.Ordinal) == true) EditingTabs.SelectedIndex = 2; return false; }
        // Comparing encodings avoids proposing a write when the resulting defaults match those
        // loaded.
        PendingDefaults = ApplicationOptionsSession.Encode(defaults).AsSpan().SequenceEqual(ApplicationOptionsSession.Encode(_saved)) ? null : defaults;
        return true;
    }

}
