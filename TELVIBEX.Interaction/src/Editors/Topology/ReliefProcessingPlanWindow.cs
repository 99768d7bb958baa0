/*
 * Shows a modal window with two tabs. The first holds editable layer ranges, kept as text drafts.
 * The second lists advanced parameter entries, each edited in a separate
 * ReliefAdvancedParametersWindow. Advanced changes replace the working _program at once, but range
 * text is parsed only on accept: each draft goes through ReadRange and is merged with WithRanges.
 * An optional stage callback can then veto the candidate program before it becomes Result. Static
 * helpers build the shared shell, buttons, tables and columns, and the advanced dialog reuses
 * ActionButton and T.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core.Relief;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Topology;

/// <summary>Modal editor for relief processing ranges and advanced parameters.</summary>
internal sealed class ReliefProcessingPlanWindow : Window
{
    /// <summary>
    /// An edit draft of the incoming settings, used only to seed new advanced entries.
    /// </summary>
    private readonly ReliefSettingsComponent _seed;
    private readonly ObjectEngravingValues _basis;
    /// <summary>
    /// Runs on the candidate program during accept, and a false return keeps the window open with
    /// an error message.
    /// </summary>
    private readonly Func<ReliefProcessingProgram, bool>? _stage;
    private readonly TextBlock _error = new()
    { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new(0, 6, 0, 4) };
    private readonly DataGrid _ranges, _advanced;
    /// <summary>
    /// Working program: advanced add, edit and remove each replace it, while the ranges are written
    /// into it only in TryAccept.
    /// </summary>
    private ReliefProcessingProgram _program;

    /// <summary>
    /// Assigned only by a successful TryAccept, so it stays null until then.
    /// </summary>
    internal ReliefProcessingProgram Result { get; private set; } = null!;
    internal ObservableCollection<RangeDraft> Ranges { get; } = [];
    internal ObservableCollection<AdvancedRow> Advanced { get; } = [];

    internal ReliefProcessingPlanWindow(ReliefSettingsComponent seed,
        ObjectEngravingValues basis,
        Func<ReliefProcessingProgram, bool>? stage = null)
    {
        _seed = seed.CreateEditDraft();
        _basis = basis; _stage = stage; _program = seed.Program;
        // A legacy program is replaced by an empty one, and the old layer settings become a single
        // range draft.
        if (_program.IsLegacy)
        {
            _program = ReliefProcessingProgram.Create([], null);
            Ranges.Add(RangeDraft.FromLegacy(seed));
        }
        else foreach (var range in _program.Ranges) Ranges.Add(new(range));
        Title = T("Title"); Width = 640; Height = 470; MinWidth = 500; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = Shell(this, _error, out var tabs, out var actions);

        _ranges = Table("Ranges");
        _ranges.ItemsSource = Ranges;
        _ranges.Columns.Add(new DataGridCheckBoxColumn
        { Header = T("Enabled"), Binding = new Binding(nameof(RangeDraft.Enabled)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 60 });
        _ranges.Columns.Add(TextColumn(T("Note"), nameof(RangeDraft.Note), new(1, DataGridLengthUnitType.Star)));
        _ranges.Columns.Add(TextColumn(T("Start"), nameof(RangeDraft.Start), 75));
        _ranges.Columns.Add(TextColumn(T("End"), nameof(RangeDraft.End), 75));
        _ranges.Columns.Add(TextColumn(T("Interval"), nameof(RangeDraft.Interval), 75));
        var rangePage = new DockPanel();
        rangePage.Children.Add(Hint(T("RangeHint"), Dock.Top));
        var rangeButtons = ButtonBar();
        DockPanel.SetDock(rangeButtons, Dock.Bottom);
        rangeButtons.Children.Add(ActionButton("AddRange", T("Add"), (_, _) =>
        {
            // A new range covers layer 1 to end layer -1 with interval 1. ReadRange accepts an end
            // of -1 whatever the start is.
            Ranges.Add(new(new() { Id = Guid.NewGuid(), Enabled = true, StartLayer = 1, EndLayer = -1, Interval = 1, Note = "" }));
            // Selecting the new row also makes it the source that CreateAdvancedSeed reads its
            // layer bounds from.
            _ranges.SelectedItem = Ranges.Last();
        }));
        rangeButtons.Children.Add(ActionButton("RemoveRange", T("Delete"), (_, _) =>
        { if (_ranges.SelectedItem is RangeDraft row) Ranges.Remove(row); }));
        rangePage.Children.Add(rangeButtons);
        rangePage.Children.Add(_ranges);
        tabs.Items.Add(new TabItem { Header = T("Ranges"), Content = rangePage });

        _advanced = Table("Advanced");
        // Advanced rows are never edited in the grid. Every change goes through EditAdvanced or
        // the delete button.
        _advanced.IsReadOnly = true;
        _advanced.ItemsSource = Advanced;
        _advanced.Columns.Add(TextColumn(T("Advanced"), nameof(AdvancedRow.Number), new(1, DataGridLengthUnitType.Star)));
        _advanced.Columns.Add(TextColumn(T("Start"), nameof(AdvancedRow.Start), 75));
        _advanced.Columns.Add(TextColumn(T("End"), nameof(AdvancedRow.End), 75));
        _advanced.Columns.Add(TextColumn(T("Interval"), nameof(AdvancedRow.Interval), 75));
        var advancedPage = new DockPanel();
        advancedPage.Children.Add(Hint(T("AdvancedHint"), Dock.Top));
        var advancedButtons = ButtonBar();
        DockPanel.SetDock(advancedButtons, Dock.Bottom);
        advancedButtons.Children.Add(ActionButton("AddAdvanced", T("Add"), (_, _) => EditAdvanced(-1)));
        advancedButtons.Children.Add(ActionButton("EditAdvanced", T("Edit"), (_, _) =>
        { if (_advanced.SelectedItem is AdvancedRow row) EditAdvanced(row.Number - 1); }));
        advancedButtons.Children.Add(ActionButton("RemoveAdvanced", T("Delete"), (_, _) =>
        {
            if (_advanced.SelectedItem is not AdvancedRow row) return;
            // After a removal the grid is rebuilt, so the rows below the removed one are
            // renumbered.
            _program = _program.RemoveAdvanced(row.Number - 1);
            RefreshAdvanced();
        }));
        _advanced.MouseDoubleClick += (_, _) =>
        { if (_advanced.SelectedItem is AdvancedRow row) EditAdvanced(row.Number - 1); };
        advancedPage.Children.Add(advancedButtons);
        advancedPage.Children.Add(_advanced);
        tabs.Items.Add(new TabItem { Header = T("Advanced"), Content = advancedPage });
        RefreshAdvanced();

        var accept = ActionButton("Accept", TELVIBEX.Resources.Localization.Tr.T("Common_OK"), (_, _) => { if (TryAccept() && IsVisible) DialogResult = true; });
        accept.IsDefault = true; actions.Children.Add(accept);
        var cancel = ActionButton("Cancel", TELVIBEX.Resources.Localization.Tr.T("Common_Cancel"), (_, _) => { if (IsVisible) DialogResult = false; });
        cancel.IsCancel = true; actions.Children.Add(cancel);
        Content = root;
    }

    /// <summary>
    /// Builds fresh rows from _program, numbered from 1. Because the rows are new instances, the
    /// previous selection is lost.
    /// </summary>
    private void RefreshAdvanced()
    {
        Advanced.Clear();
        for (var index = 0; index < _program.Advanced.Count; index++) Advanced.Add(new(index + 1, _program.Advanced[index]));
    }

    internal ReliefAdvancedParameters CreateAdvancedSeed()
    {
        // An invalid selected draft makes Read throw ArgumentException, which EditAdvanced
        // catches. With no selection, the seed spans from layer 1 to -1 with interval 1.
        var range = (_ranges.SelectedItem as RangeDraft)?.Read() ?? new()
        { StartLayer = 1, EndLayer = -1, Interval = 1 };
        return CreateAdvancedSeed(_seed, _basis, range);
    }

    /// <summary>
    /// The seed copies the range bounds and takes the basis with overrides cleared, fill on and
    /// fill first, with the outline following ContourEnabled. Auto-connect is 0.1 when enabled and
    /// 0 otherwise, and the fill pattern is the settings index cast to the enum.
    /// </summary>
    internal static ReliefAdvancedParameters CreateAdvancedSeed(ReliefSettingsComponent settings,
        ObjectEngravingValues basis, ReliefProcessingRange range) =>
        new()
        {
            StartLayer = range.StartLayer, EndLayer = range.EndLayer, Interval = range.Interval,
            Parameters = basis with
            { Overrides = ObjectProcessField.None, Fill = true, Outline = settings.ContourEnabled, FillFirst = true },
            FillPattern = (ReliefFillPattern)settings.FillPatternIndex, HatchMm = settings.HatchMm,
            AutoConnectMm = settings.UseAutoConnect ? 0.1 : 0,
            AngleIncrementDeg = settings.AngleIncDeg,
        };

    private void EditAdvanced(int index)
    {
        // A negative index opens the dialog seeded for a new entry. Any ArgumentException,
        // including one from an invalid selected range, ends up as the InvalidRange message.
        try
        {
            var editor = new ReliefAdvancedParametersWindow(
                index < 0 ? CreateAdvancedSeed() : _program.Advanced[index], _basis) { Owner = this };
            // A cancelled or closed dialog leaves _program unchanged.
            if (editor.ShowDialog() == true) AcceptAdvanced(index, editor.Result);
        }
        catch (ArgumentException) { _error.Text = T("InvalidRange"); }
    }

    /// <summary>Commits an edited or newly added advanced row.</summary>
    internal void AcceptAdvanced(int index, ReliefAdvancedParameters value)
    {
        // A negative index appends the entry, and an index of zero or more replaces that entry.
        // The new selection then points at the appended last row or at the replaced one.
        _program = index < 0 ? _program.AddAdvanced(value) : _program.WithAdvanced(index, value);
        RefreshAdvanced(); _advanced.SelectedIndex = index < 0 ? Advanced.Count - 1 : index;
    }

    internal bool TryAccept()
    {
        try
        {
            // Ends any pending cell and row edit first, so text still being typed reaches the
            // drafts before they are read. A failed commit aborts the accept.
            if (!_ranges.CommitEdit(DataGridEditingUnit.Cell, true) || !_ranges.CommitEdit(DataGridEditingUnit.Row, true)) return false;
            // Read throws ArgumentException for the first invalid row, and the catch below turns
            // it into the InvalidRange message.
            var updated = _program.WithRanges(Ranges.Select(row => row.Read()));
            // With no stage callback the call yields null, which is not false, so the check
            // passes.
            if (_stage?.Invoke(updated) == false) { _error.Text = TELVIBEX.Resources.Localization.Tr.T("ObjEng_TargetGone"); return false; }
            // Clears any earlier error so a later reopen does not show stale text.
            Result = updated; _error.Text = ""; return true;
        }
        catch (ArgumentException) { _error.Text = T("InvalidRange"); return false; }
    }

    /// <summary>
    /// Parses the three fields as integers in the current culture. The start must be 1 or more, the
    /// end must be -1 or at least the start, and the interval must be 1 or more. For example,
    /// "3","-1","2" gives (3,-1,2), while "5","4","1" throws because 4 is below 5 and is not -1.
    /// Since &amp;&amp; binds tighter than ||, the end test is a single clause.
    /// </summary>
    internal static (int Start, int End, int Interval) ReadRange(string startText, string endText,
        string intervalText)
    {
        if (!int.TryParse(startText, NumberStyles.Integer, CultureInfo.CurrentCulture, out var start)
            || start < 1
            || !int.TryParse(endText, NumberStyles.Integer, CultureInfo.CurrentCulture, out var end)
            || end != -1 && end < start
            || !int.TryParse(intervalText, NumberStyles.Integer, CultureInfo.CurrentCulture, out var interval)
            || interval < 1)
            throw new ArgumentException("Invalid relief layer range.");
        return (start, end, interval);
    }

    /// <summary>
    /// Prefixes every lookup key, so T("Title") reads the "ReliefPlan_Title" entry.
    /// </summary>
    internal static string T(string key) => TELVIBEX.Resources.Localization.Tr.T("ReliefPlan_" + key);
    /// <summary>
    /// Gives controls prefixed automation ids, such as "ReliefPlan_Accept", so UI automation can
    /// locate them.
    /// </summary>
    internal static void Identify(DependencyObject control, string id) => AutomationProperties.SetAutomationId(control, "ReliefPlan_" + id);
    internal static Button ActionButton(string id, string caption, RoutedEventHandler action)
    {
        var button = new Button { Content = caption, MinHeight = 28, MinWidth = 72, Margin = new(0, 4, 6, 0), Padding = new(10, 2, 10, 2) };
        Identify(button, id); button.Click += action; return button;
    }
    internal static StackPanel ButtonBar() => new() { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 0) };
    internal static TextBlock Hint(string text, Dock dock)
    {
        var hint = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new(0, 0, 0, 10) };
        DockPanel.SetDock(hint, dock); return hint;
    }
    /// <summary>
    /// Lays out three rows: the tabs fill the star row, the error text sits in an auto row, and the
    /// right-aligned action bar sits in the last auto row. Both tabs and actions are returned for
    /// the caller to fill.
    /// </summary>
    internal static Grid Shell(Window window, TextBlock error, out TabControl tabs, out StackPanel actions)
    {
        window.Background = SystemColors.ControlBrush;
        var background = new Grid { Background = SystemColors.ControlBrush };
        var body = new Grid { Margin = new(14) }; background.Children.Add(body);
        body.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new() { Height = GridLength.Auto }); body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        tabs = new TabControl { Padding = new(8) }; body.Children.Add(tabs);
        Grid.SetRow(error, 1); body.Children.Add(error);
        actions = ButtonBar(); actions.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetRow(actions, 2); body.Children.Add(actions); return background;
    }
    /// <summary>
    /// Users cannot add, delete or sort rows in place, so row order and count change only through
    /// the buttons. Only one row can be selected at a time.
    /// </summary>
    internal static DataGrid Table(string id)
    {
        var grid = new DataGrid
        { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, CanUserSortColumns = false, SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column, RowHeaderWidth = 0, MinRowHeight = 28, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal };
        Identify(grid, id); return grid;
    }
    /// <summary>
    /// The PropertyChanged trigger pushes each keystroke into the bound property rather than
    /// waiting for focus to leave the cell.
    /// </summary>
    internal static DataGridTextColumn TextColumn(string header, string path, DataGridLength width) =>
        new() { Header = header, Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = width };

    /// <summary>
    /// Wraps an advanced entry with a 1-based display number and forwards its layer fields for the
    /// grid columns.
    /// </summary>
    internal sealed record AdvancedRow(int Number, ReliefAdvancedParameters Entry)
    {
        public int Start => Entry.StartLayer;
        public int End => Entry.EndLayer;
        public int Interval => Entry.Interval;
    }

    /// <summary>
    /// Holds the layer fields as text, so invalid input can stay in the grid until accept reports
    /// it.
    /// </summary>
    internal sealed class RangeDraft(ReliefProcessingRange value)
    {
        /// <summary>
        /// Carried through to Read so an edited range keeps its identity.
        /// </summary>
        internal Guid Id = value.Id;
        public string Note { get; set; } = value.Note;
        public bool Enabled { get; set; } = value.Enabled;
        public string Start { get; set; } = value.StartLayer.ToString();
        public string End { get; set; } = value.EndLayer.ToString();
        public string Interval { get; set; } = value.Interval.ToString();
        internal (Guid Id, string Note, bool Enabled, string Start, string End, string Interval) Values =>
            (Id, Note, Enabled, Start, End, Interval);

        /// <summary>
        /// Shifts the legacy layer numbers up by one, and turns a legacy end of zero or less into
        /// -1. For example, LayerStartN 0 and LayerEndN 4 give "1" and "5", while LayerEndN 0 gives
        /// "-1". Every other field comes from a default range.
        /// </summary>
        internal static RangeDraft FromLegacy(ReliefSettingsComponent settings) =>
            new(new())
            {
                Start = (settings.LayerStartN + 1).ToString(CultureInfo.CurrentCulture),
                End = (settings.LayerEndN <= 0 ? -1 : settings.LayerEndN + 1).ToString(CultureInfo.CurrentCulture),
            };

        /// <summary>
        /// Validates the text through ReadRange, which throws on invalid input, and replaces a null
        /// Note with an empty string.
        /// </summary>
        internal ReliefProcessingRange Read()
        {
            var (start, end, interval) = ReliefProcessingPlanWindow.ReadRange(Start, End, Interval);
            return new()
            { Id = Id, Note = Note ?? "", Enabled = Enabled, StartLayer = start, EndLayer = end, Interval = interval };
        }
    }
}
