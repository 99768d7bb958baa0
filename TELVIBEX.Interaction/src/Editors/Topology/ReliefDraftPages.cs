/*
 * Four WPF surfaces for relief processing edits, all of which write through a
 * ReliefSettingsPropertyPanel. ReliefAdvancedDraftPage hosts a ReliefAdvancedParametersEditor
 * whose stage callback calls ApplyAdvancedDraft with the entry the page last saw.
 * ReliefPolishingDraftPage wraps a parameters-only editor in a curve form and applies it with
 * ApplyPolishingDraft. In both pages, Cancel reads the entry from the panel again and rebuilds the
 * editor. ReliefPolishingOptionsWindow returns a schedule through its dialog result.
 * ReliefPolishingCreateWindow generates a layer section on a worker task and passes the seeded
 * curve to its add callback.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Topology;

/// <summary>
/// The page the properties pane shows while one advanced parameter set of a relief body is
/// inspected from the browser. It edits the entry in place and applies it through the settings
/// page, which replaces only this entry in the pending and the committed program.
/// </summary>
internal sealed class ReliefAdvancedDraftPage : UserControl
{
    private readonly ReliefSettingsPropertyPanel _panel;
    private readonly Guid _id;
    /// <summary>
    /// Holds the current editor; Load swaps this content, so a reload replaces the whole editor.
    /// </summary>
    private readonly ContentControl _host = new();
    private ReliefAdvancedParametersEditor _editor = null!;
    // The entry as this page last saw it, pending and committed: a change by anyone else makes the
    // settings page refuse the apply.
    private ReliefAdvancedParameters _expected;
    /// <summary>
    /// The committed entry as read at load time. While it is null, the stage refuses and TryAccept
    /// shows the target-gone message.
    /// </summary>
    private ReliefAdvancedParameters? _committed;

    internal ReliefAdvancedDraftPage(ReliefSettingsPropertyPanel panel, Guid id,
        ReliefAdvancedParameters parameters, ObjectEngravingValues basis)
    {
        _panel = panel; _id = id;
        var root = new DockPanel { Margin = new Thickness(6) };
        var actions = ReliefProcessingPlanWindow.ButtonBar();
        actions.HorizontalAlignment = HorizontalAlignment.Center;
        actions.Children.Add(ReliefProcessingPlanWindow.ActionButton(
            "AdvancedPageApply", Tr.T("Common_Apply"), (_, _) => Apply()));
        actions.Children.Add(ReliefProcessingPlanWindow.ActionButton(
            "AdvancedPageCancel", Tr.T("Common_Cancel"), (_, _) => Reload()));
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        root.Children.Add(_host);
        Content = root;
        // Runs last because Load places the editor into _host, which is built above.
        Load(parameters, basis);
    }

    private void Load(ReliefAdvancedParameters parameters, ObjectEngravingValues basis)
    {
        _expected = parameters;
        _committed = _panel.ReadCommittedAdvanced(_id);
        // The closure reads _expected and _committed when it is invoked, not when it is created,
        // so after Apply it passes the values just written. parametersOnly is false, so the range
        // and fill tabs are shown.
        _editor = new ReliefAdvancedParametersEditor(parameters, basis,
            next => _committed != null && _panel.ApplyAdvancedDraft(_id, _expected, _committed, next), false);
        _host.Content = _editor;
    }

    private void Apply()
    {
        if (!_editor.TryAccept()) return;
        // Both expectations become the applied entry, and the next apply passes it as the pending
        // and committed state this page expects.
        _expected = _committed = _editor.Result;
    }

    private void Reload()
    {
        // When the panel returns null, the page is left as it is.
        var parameters = _panel.ReadAdvancedDraft(_id);
        if (parameters == null) return;
        // The basis is read afresh from the panel, not taken from the one given to the
        // constructor.
        Load(parameters, _panel.AdvancedBasis());
    }
}

/// <summary>
/// The page the properties pane shows while one polishing curve of a relief body is inspected
/// from the browser: its name, pen, schedule, fill and process values. Apply replaces the curve
/// in the polishing program as one undoable edit.
/// </summary>
internal sealed class ReliefPolishingDraftPage : UserControl
{
    private readonly ReliefSettingsPropertyPanel _panel;
    private readonly TextBox _name = new(), _interval = new(), _hatch = new(), _angle = new(),
        _autoConnect = new(), _spot = new();
    private readonly CheckBox _enabled = new(), _project = new(), _finish = new();
    private readonly ComboBox _pen = new() { DisplayMemberPath = nameof(ReliefSettingsPropertyPanel.PenOption.Label) };
    private readonly ComboBox _pattern = new() { ItemsSource = Enum.GetValues<ReliefFillPattern>() };
    private readonly ContentControl _host = new();
    private readonly TextBlock _error = new()
    { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new(0, 6, 0, 0) };
    private ReliefAdvancedParametersEditor _editor = null!;
    /// <summary>
    /// The curve as last loaded or applied: ApplyPolishingDraft receives it as the expected current
    /// curve, and Reload looks it up by its Id.
    /// </summary>
    private ReliefPolishingCurve _curve;

    internal ReliefPolishingDraftPage(ReliefSettingsPropertyPanel panel, ReliefPolishingCurve curve)
    {
        _panel = panel;
        var form = new StackPanel { Margin = new(4) };
        Row(form, "Name", _name); Row(form, "Enabled", _enabled); Row(form, "Pen", _pen);
        Row(form, "ProjectToModel", _project); Row(form, "StageInterval", _interval); Row(form, "FinishPass", _finish);
        Row(form, "FillPattern", _pattern); Row(form, "Hatch", _hatch); Row(form, "Angle", _angle);
        Row(form, "AutoConnect", _autoConnect); Row(form, "SpotSize", _spot);
        // A new pen changes the inherited basis, so unticked fields switch to that pen's values.
        // During the first Load, setting the items raises this before any editor exists, which the
        // null-conditional covers.
        _pen.SelectionChanged += (_, _) => _editor?.UpdateInheritedValues(Basis());
        form.Children.Add(_host);
        var actions = ReliefProcessingPlanWindow.ButtonBar();
        actions.HorizontalAlignment = HorizontalAlignment.Center;
        actions.Children.Add(ReliefProcessingPlanWindow.ActionButton(
            "PolishingPageApply", Tr.T("Common_Apply"), (_, _) => Apply()));
        actions.Children.Add(ReliefProcessingPlanWindow.ActionButton(
            "PolishingPageCancel", Tr.T("Common_Cancel"), (_, _) => Reload()));
        var root = new DockPanel { Margin = new Thickness(6) };
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        DockPanel.SetDock(_error, Dock.Bottom); root.Children.Add(_error);
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        Load(curve);
    }

    private void Load(ReliefPolishingCurve curve)
    {
        _curve = curve;
        _name.Text = curve.Name; _enabled.IsChecked = curve.Enabled;
        var options = _panel.GetPolishingPenOptions(curve.PenIndex);
        _pen.ItemsSource = options;
        // When no option matches the stored index, nothing is selected and PenIndex reads -1.
        _pen.SelectedItem = options.FirstOrDefault(option => option.Index == curve.PenIndex);
        // Projection onto the model needs its mesh; a curve that already projects keeps the box on.
        _project.IsChecked = curve.ProjectToModel;
        _project.IsEnabled = _panel.CanProjectPolishing || curve.ProjectToModel;
        _interval.Text = curve.StageInterval.ToString(CultureInfo.CurrentCulture);
        _finish.IsChecked = curve.FinishPass;
        _pattern.SelectedItem = curve.FillPattern;
        _hatch.Text = ReliefAdvancedParametersEditor.Text(curve.HatchMm); _angle.Text = ReliefAdvancedParametersEditor.Text(curve.AngleDeg);
        _autoConnect.Text = ReliefAdvancedParametersEditor.Text(curve.AutoConnectMm); _spot.Text = ReliefAdvancedParametersEditor.Text(curve.SpotSizeMm);
        // The editor is parameters-only with no stage, because this page has its own fill rows and
        // Apply calls TryCapturePreset directly rather than TryAccept.
        _editor = new ReliefAdvancedParametersEditor(
            new ReliefAdvancedParameters { Parameters = curve.Parameters }, Basis(), null, true);
        _host.Content = _editor;
        _error.Text = "";
    }

    /// <summary>
    /// -1 when no pen is selected.
    /// </summary>
    private int PenIndex => (_pen.SelectedItem as ReliefSettingsPropertyPanel.PenOption)?.Index ?? -1;

    /// <summary>A curve on a pen inherits that pen's values, otherwise the current relief basis.</summary>
    private ObjectEngravingValues Basis() =>
        _panel.PolishingInheritedBasis(PenIndex) ?? _panel.AdvancedBasis(-1, false);

    private void Apply()
    {
        var basis = Basis();
        // Captures against the same basis that the unticked fields display for the selected pen.
        if (!_editor.TryCapturePreset(basis, out var values)) return;
        // The interval must be a non-negative whole number, the hatch positive, and auto-connect
        // and spot size non-negative; the angle only needs to be finite. An interval of 0 passes
        // here, unlike in the options window.
        if (!int.TryParse(_interval.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var interval)
            || interval < 0
            || !ReliefAdvancedParametersEditor.TryRead(_hatch, out var hatch) || hatch <= 0 || !ReliefAdvancedParametersEditor.TryRead(_angle, out var angle)
            || !ReliefAdvancedParametersEditor.TryRead(_autoConnect, out var connect) || connect < 0
            || !ReliefAdvancedParametersEditor.TryRead(_spot, out var spot) || spot < 0)
        {
            _error.Text = Tr.T("ObjEng_Invalid");
            return;
        }
        // A blank name keeps the old one; any other name is trimmed.
        var next = _curve with
        {
            Name = string.IsNullOrWhiteSpace(_name.Text) ? _curve.Name : _name.Text.Trim(),
            Enabled = _enabled.IsChecked == true,
            PenIndex = PenIndex,
            ProjectToModel = _project.IsChecked == true,
            StageInterval = interval,
            FinishPass = _finish.IsChecked == true,
            FillPattern = _pattern.SelectedItem is ReliefFillPattern pattern ? pattern : _curve.FillPattern,
            HatchMm = hatch, AngleDeg = angle, AutoConnectMm = connect, SpotSizeMm = spot,
            Parameters = values,
        };
        // On refusal, _curve is left unchanged so that Cancel reloads from the panel's current
        // state.
        if (!_panel.ApplyPolishingDraft(_curve, next))
        {
            _error.Text = Tr.T("ReliefTree_Changed");
            return;
        }
        // The next apply passes the curve just written as the expected one.
        _curve = next;
        _error.Text = "";
    }

    private void Reload()
    {
        var curve = _panel.ReadPolishingDraft(_curve.Id);
        if (curve != null) Load(curve);
    }

    internal static void Row(StackPanel form, string key, Control input)
    {
        var line = new DockPanel { Margin = new(0, 3, 0, 3) };
        line.Children.Add(new TextBlock
        { Text = Tr.T("ReliefPolishing_" + key), Width = 140, VerticalAlignment = VerticalAlignment.Center });
        line.Children.Add(input); form.Children.Add(line);
    }
}

/// <summary>
/// Asks when a new polishing curve runs: every how many main layers, and whether once more after
/// the last layer. Without projection onto the model the curve can only run as a finish pass.
/// </summary>
internal sealed class ReliefPolishingOptionsWindow : Window
{
    private readonly TextBox _interval = new() { MinWidth = 90 };
    private readonly CheckBox _finish = new();
    private readonly TextBlock _error = new()
    { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new(0, 6, 0, 0) };

    internal ReliefPolishingSchedule Schedule { get; private set; }

    internal ReliefPolishingOptionsWindow(bool canProject, ReliefPolishingSchedule schedule)
    {
        Title = Tr.T("ReliefPolishing_OptionsTitle"); SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = SystemColors.ControlBrush;
        // Starts as the given schedule, so closing without OK leaves it unchanged.
        Schedule = schedule;
        _interval.Text = schedule.StageInterval.ToString(CultureInfo.CurrentCulture);
        // Without projection the interval box is disabled and the finish-pass tick starts on.
        _interval.IsEnabled = canProject;
        _finish.IsChecked = schedule.FinishPass || !canProject;
        var form = new StackPanel { Margin = new(14) };
        ReliefPolishingDraftPage.Row(form, "StageInterval", _interval);
        ReliefPolishingDraftPage.Row(form, "FinishPass", _finish);
        form.Children.Add(_error);
        var actions = ReliefProcessingPlanWindow.ButtonBar();
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        var accept = ReliefProcessingPlanWindow.ActionButton("PolishingOptionsAccept", Tr.T("Common_OK"), (_, _) =>
        {
            // Example: "0" passes only with the finish pass ticked, "3" passes either way, and
            // "-1" or "abc" fail.
            if (!int.TryParse(_interval.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var interval)
                || interval < 0 || interval == 0 && _finish.IsChecked != true)
            {
                _error.Text = Tr.T("ObjEng_Invalid");
                return;
            }
            // Without projection the interval is stored as 0, whatever the text says.
            Schedule = new ReliefPolishingSchedule(canProject ? interval : 0, _finish.IsChecked == true);
            // Setting DialogResult closes the dialog and ends ShowDialog with true.
            DialogResult = true;
        });
        accept.IsDefault = true; actions.Children.Add(accept);
        var cancel = ReliefProcessingPlanWindow.ActionButton("PolishingOptionsCancel", Tr.T("Common_Cancel"),
            (_, _) => DialogResult = false);
        cancel.IsCancel = true; actions.Children.Add(cancel);
        form.Children.Add(actions);
        Content = form;
    }
}

/// <summary>
/// Creates a polishing curve from a chosen layer: the layer's section is generated in the
/// background, and the curve (the seed with that section) is added to the settings page's draft;
/// it is committed when the page is applied. A result that arrives after cancel or after any
/// change of the target is dropped.
/// </summary>
internal sealed class ReliefPolishingCreateWindow : Window
{
    private readonly Func<int, ReliefPolishingCapture> _capture;
    private readonly ReliefPolishingCurve _seed;
    private readonly Func<bool> _isCurrent;
    private readonly Func<ReliefPolishingCurve, bool> _add;
    /// <summary>
    /// Starts at layer 1, the lowest layer that CreateAsync accepts.
    /// </summary>
    private readonly TextBox _layer = new() { Text = "1", MinWidth = 90 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) };
    private readonly Button _create;
    /// <summary>
    /// Non-null while a generation runs: CreateAsync uses it to refuse a second start, and the
    /// cancel button and Closed handler cancel through it.
    /// </summary>
    private CancellationTokenSource? _generation;

    internal ReliefPolishingCreateWindow(Func<int, ReliefPolishingCapture> capture, ReliefPolishingCurve seed,
        Func<bool> isCurrent, Func<ReliefPolishingCurve, bool> add)
    {
        _capture = capture; _seed = seed; _isCurrent = isCurrent; _add = add;
        Title = Tr.T("ReliefPolishing_CreateTitle"); SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = SystemColors.ControlBrush;
        var form = new StackPanel { Margin = new(14), MinWidth = 320 };
        ReliefPolishingDraftPage.Row(form, "Layer", _layer);
        form.Children.Add(_status);
        var actions = ReliefProcessingPlanWindow.ButtonBar();
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        _create = ReliefProcessingPlanWindow.ActionButton("PolishingCreateAccept", Tr.T("Common_OK"), async (_, _) => await CreateAsync());
        _create.IsDefault = true; actions.Children.Add(_create);
        var cancel = ReliefProcessingPlanWindow.ActionButton("PolishingCreateCancel", Tr.T("Common_Cancel"),
            (_, _) => { _generation?.Cancel(); if (IsVisible) DialogResult = false; });
        cancel.IsCancel = true; actions.Children.Add(cancel);
        form.Children.Add(actions);
        Content = form;
        // Closing by any route also cancels, so a late result is discarded.
        Closed += (_, _) => _generation?.Cancel();
    }

    private async Task CreateAsync()
    {
        // A click while a generation is running is ignored.
        if (_generation != null) return;
        if (!int.TryParse(_layer.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var layer) || layer < 1)
        {
            _status.Text = Tr.T("ObjEng_Invalid");
            return;
        }
        // The finally clears _generation before this source is disposed at the end of the method,
        // so later cancel and Closed handlers find null instead of it.
        using var cancellation = new CancellationTokenSource();
        _generation = cancellation;
        _create.IsEnabled = false;
        _status.Text = Tr.T("ReliefTree_Generating");
        try
        {
            // The capture is created on the UI thread and disposed when the method returns, after
            // the generation has finished or been cancelled.
            using var capture = _capture(layer);
            // The section is generated on a thread-pool thread; the await then resumes on the UI
            // thread, where the window's controls are updated.
            var plane = await Task.Run(() => capture.Generate(cancellation.Token), cancellation.Token);
            // A cancel during generation, or a change of target reported by _isCurrent, discards
            // the result with the "changed" message.
            if (cancellation.IsCancellationRequested || !_isCurrent())
            {
                _status.Text = Tr.T("ReliefTree_Changed");
                return;
            }
            // The new curve is the seed with the generated plane; when _add returns false, it is
            // discarded the same way.
            if (!_add(_seed with { Plane = plane }))
            {
                _status.Text = Tr.T("ReliefTree_Changed");
                return;
            }
            // Checked because the window may already have closed while generation ran.
            if (IsVisible) DialogResult = true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure shows its message and leaves the window open for another try.
            _status.Text = ex.Message;
        }
        finally
        {
            // Runs on every outcome so that the button works again for a retry.
            _generation = null;
            _create.IsEnabled = true;
        }
    }
}
