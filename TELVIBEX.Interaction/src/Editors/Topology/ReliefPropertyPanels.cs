/*
 * Edits a relief processing plan as rows in a DataGrid and writes them back into the settings
 * panel's draft program; a second panel hosts a fill editor supplied by that settings panel.
 * ResetRows loads rows from Settings.Draft and stores a snapshot as the baseline. Later snapshots
 * are compared with it to detect edits, and SameRangeSource checks whether the draft changed
 * underneath those edits before anything is committed. Settings must be assigned before rows are
 * loaded, read or applied. A tiled, non-interactive grid behind the table draws empty row lines
 * and column dividers while there are fewer than seven rows.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TELVIBEX.Common;
using TELVIBEX.Core.Relief;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Topology;

public sealed class ReliefProcessingPlanPropertyPanel : PropertyPanel
{
    /// <summary>
    /// Row count the blank background fills up to; at this many rows or more the blank is
    /// collapsed.
    /// </summary>
    private const int VisiblePlanRows = 7;
    private const double PlanRowHeight = 20;
    private const double PlanHeaderHeight = 21;

    /// <summary>
    /// Editable rows shown by the table; the blank background relayouts whenever this collection
    /// changes.
    /// </summary>
    private readonly ObservableCollection<ReliefProcessingPlanWindow.RangeDraft> _rows = new();
    private DataGrid _table = null!;
    private TextBlock _status = null!;
    /// <summary>
    /// _source and the two legacy layer values record what ResetRows loaded, so SameRangeSource can
    /// tell whether the draft has changed since.
    /// </summary>
    private TELVIBEX.Core.Relief.ReliefProcessingProgram _source = null!;
    private int _legacyStart, _legacyEnd;

    internal ReliefSettingsPropertyPanel? Settings { get; set; }

    /// <summary>
    /// Wraps ActionButton with the fixed size, margin and padding used for plan buttons.
    /// </summary>
    private static Button PlanButton(string id, string caption, Thickness margin, RoutedEventHandler action)
    {
        var button = ReliefProcessingPlanWindow.ActionButton(id, caption, action);
        button.Width = 88;
        button.MinHeight = 31;
        button.Margin = margin;
        button.Padding = new Thickness(2);
        return button;
    }

    /// <summary>
    /// Rebinds the display TextBlock to both Note and the row's AlternationIndex, so an empty note
    /// shows a row number instead of blank text.
    /// </summary>
    private sealed class NoteColumn : DataGridTextColumn
    {
        protected override FrameworkElement GenerateElement(DataGridCell cell, object item)
        {
            var text = base.GenerateElement(cell, item);
            var binding = new MultiBinding
                { Converter = new NoteDisplayConverter() };
            binding.Bindings.Add(new Binding(nameof(ReliefProcessingPlanWindow.RangeDraft.Note)));
            binding.Bindings.Add(new Binding
            {
                Path = new PropertyPath(ItemsControl.AlternationIndexProperty),
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor,
                    typeof(DataGridRow), 1)
            });
            // Replaces the plain Note binding that the base column set on Text; only the
            // non-editing display element is changed.
            BindingOperations.SetBinding(text, TextBlock.TextProperty, binding);
            return text;
        }
    }

    // Shows the note, else the one-based row number in parentheses.
    private sealed class NoteDisplayConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values[0] is string note && note.Length > 0)
                return note;
            // For an empty note on the row with index 2 this gives "(3)"; a non-int index gives an
            // empty string.
            return values[1] is int index ? $"({index + 1})" : "";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Turns a column's ActualWidth into a pixel GridLength; NaN, infinite, zero or negative widths
    /// become 0, and ConvertBack does nothing, so the blank grid never resizes the table.
    /// </summary>
    private sealed class ActualColumnWidthToGridLength : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            new GridLength(value is double width && double.IsFinite(width) && width > 0 ? width : 0);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            System.Windows.Data.Binding.DoNothing;
    }

    // Builds the plan grid: a blank grid behind the real table, its columns driven by the
    // real table's column ActualWidths.
    private Grid BuildPlanGrid()
    {
        var grid = new Grid { Background = SystemColors.WindowBrush };
        grid.ClipToBounds = true;

        // A 1x1 rectangle at y 19 inside a 1x20 tile, so the tiled brush paints a one-pixel line
        // at the bottom of each PlanRowHeight band.
        var blankBackground = new GeometryDrawing(
            SystemColors.ControlDarkBrush,
            null,
            new RectangleGeometry(new Rect(0, 19, 1, 1)));
        var blank = new Grid { IsHitTestVisible = false };
        blank.Background = new DrawingBrush(blankBackground)
        {
            Viewbox = new Rect(0, 0, 1, PlanRowHeight),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 1, PlanRowHeight),
            ViewportUnits = BrushMappingMode.Absolute,
            TileMode = TileMode.Tile,
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top
        };
        // One column per table column, each bound to its ActualWidth so the blank follows column
        // resizing; every column but the last gets a right-edge divider.
        for (var i = 0; i < _table.Columns.Count; i++)
        {
            var column = new ColumnDefinition();
            column.SetBinding(ColumnDefinition.WidthProperty,
                new Binding(nameof(DataGridColumn.ActualWidth))
                {
                    Source = _table.Columns[i],
                    Converter = new ActualColumnWidthToGridLength()
                });
            blank.ColumnDefinitions.Add(column);
            if (i < _table.Columns.Count - 1)
            {
                var divider = new Border
                {
                    BorderThickness = new Thickness(0, 0, 1, 0),
                    BorderBrush = SystemColors.ControlDarkBrush
                };
                Grid.SetColumn(divider, i);
                blank.Children.Add(divider);
            }
        }

        // Places the blank under the header and the existing rows. With 3 rows the top margin is
        // 21 + 1 + 3 × 20 = 82 and the blank is visible; with 7 rows it collapses.
        void Layout(object? rows, NotifyCollectionChangedEventArgs? args)
        {
            blank.Visibility = _rows.Count < VisiblePlanRows ? Visibility.Visible : Visibility.Collapsed;
            blank.Margin = new Thickness(1, PlanHeaderHeight + 1 + Math.Min(_rows.Count, VisiblePlanRows) * PlanRowHeight,
                1, 1);
        }

        _rows.CollectionChanged += Layout;
        // Called once directly so the initial layout matches the rows before any change event.
        Layout(null, null);
        // The blank is added first so the table sits above it, and it ignores hit testing so
        // clicks reach the table.
        grid.Children.Add(blank);
        grid.Children.Add(_table);
        return grid;
    }

    public override void Cleanup()
    {
        // Clears the settings panel's back-reference only while it still points to this panel,
        // leaving any other registered page in place.
        if (Settings?.ProcessingPlanPage == this) Settings.ProcessingPlanPage = null;
        Settings = null;
    }

    /// <summary>
    /// Value tuples, so comparing snapshots with SequenceEqual compares every field of every row in
    /// order.
    /// </summary>
    internal (Guid Id, string Note, bool Enabled, string Start, string End, string Interval)[]
        SnapshotRows() => _rows.Select(row => row.Values).ToArray();

    private bool HasChanges => !SnapshotRows().SequenceEqual(_baseline);

    /// <summary>
    /// True while the draft's program still has the loaded legacy flag and ranges; the layer start
    /// and end are compared only for a legacy program.
    /// </summary>
    private bool SameRangeSource(ReliefSettingsComponent draft) =>
        _source.IsLegacy == draft.Program.IsLegacy &&
        _source.Ranges.SequenceEqual(draft.Program.Ranges) &&
        (!_source.IsLegacy || (_legacyStart == draft.LayerStartN && _legacyEnd == draft.LayerEndN));

    private (Guid Id, string Note, bool Enabled, string Start, string End, string Interval)[] _baseline = null!;

    /// <summary>
    /// Returns without change when there is no draft. A legacy program becomes a single row,
    /// otherwise there is one row per range; the new baseline makes HasChanges false.
    /// </summary>
    internal void ResetRows()
    {
        var current = Settings!.Draft;
        if (current == null) return;
        _source = current.Program;
        _legacyStart = current.LayerStartN;
        _legacyEnd = current.LayerEndN;
        _rows.Clear();
        if (_source.IsLegacy)
            _rows.Add(ReliefProcessingPlanWindow.RangeDraft.FromLegacy(current));
        else
            foreach (var range in _source.Ranges)
                _rows.Add(new ReliefProcessingPlanWindow.RangeDraft(range));
        _baseline = SnapshotRows();
        _status.Text = "";
    }

    internal void RefreshRows()
    {
        var draft = Settings!.Draft;
        // Reloads only when there are no pending edits and the draft no longer matches what was
        // loaded; pending edits are kept and TryReadProgram reports the conflict.
        if (draft != null && !HasChanges && !SameRangeSource(draft)) ResetRows();
    }

    /// <summary>
    /// Commits the open cell and then its row; a failed cell commit skips the row commit. An
    /// unloaded table has nothing to commit and counts as success.
    /// </summary>
    private bool FinishCell() => !_table.IsLoaded ||
                                 (_table.CommitEdit(DataGridEditingUnit.Cell, true) &&
                                  _table.CommitEdit(DataGridEditingUnit.Row, true));

    internal bool TryReadProgram(out TELVIBEX.Core.Relief.ReliefProcessingProgram program, out string error)
    {
        // Defaults to the draft's current program, which is returned unchanged when nothing was
        // edited.
        program = Settings!.Draft!.Program;
        error = "";
        if (!FinishCell())
        {
            _status.Text = error = ReliefProcessingPlanWindow.T("InvalidRange");
            return false;
        }

        if (!HasChanges)
        {
            _status.Text = "";
            return true;
        }

        // Edits made against ranges the draft no longer has are refused rather than merged.
        if (!SameRangeSource(Settings.Draft!))
        {
            _status.Text = error = Tr.T("PropertyApplyAll_Conflict");
            return false;
        }

        try
        {
            // RangeDraft.Read or WithRanges throwing ArgumentException is reported below as an
            // invalid range.
            program = program.WithRanges(_rows.Select(row => row.Read()));
            _status.Text = "";
            return true;
        }
        catch (ArgumentException)
        {
            _status.Text = error = ReliefProcessingPlanWindow.T("InvalidRange");
            return false;
        }
    }

    private void ApplyRanges(object sender, RoutedEventArgs e)
    {
        if (!Settings!.IsCurrentReliefDraft ||
            !TryReadProgram(out var program, out var error)) return;
        var original = Settings.Draft!.Program;
        // Returns without committing when the read program equals the draft's.
        if (program.Equals(original)) return;
        // The original program is passed along with the new one; a false result shows the
        // tree-changed message, and a success reloads the rows so the baseline matches the commit.
        if (Settings.CommitProgramDraft(original, program))
            ResetRows();
        else
            _status.Text = Tr.T("ReliefTree_Changed");
    }

    private void AddAdvanced(object sender, RoutedEventArgs e)
    {
        if (!Settings!.IsCurrentReliefDraft || !FinishCell()) return;
        var original = Settings.Draft!.Program;
        try
        {
            // A conflict exists only when there are pending edits and the draft has also changed.
            if (HasChanges && !SameRangeSource(Settings.Draft!))
            {
                _status.Text = Tr.T("PropertyApplyAll_Conflict");
                return;
            }

            var programToCommit = original;
            // A legacy program is first turned into one explicit range, keeping the row's Id, note
            // and enabled flag, so an advanced range can be added to it.
            if (programToCommit.IsLegacy)
            {
                // ResetRows adds exactly one row for a legacy program, so Single holds. The
                // conversion uses the row as loaded while the draft still matches it, else the
                // draft's current values, never the edits.
                var legacyRow = SameRangeSource(Settings.Draft!)
                    ? _baseline.Single()
                    : ReliefProcessingPlanWindow.RangeDraft.FromLegacy(Settings.Draft!).Values;
                // ReadRange may throw ArgumentException, which the catch below reports as an
                // invalid range.
                var (start, end, interval) = ReliefProcessingPlanWindow.ReadRange(legacyRow.Start,
                    legacyRow.End, legacyRow.Interval);
                programToCommit =
                    programToCommit.WithRanges(new[]
                    {
                        new ReliefProcessingRange
                        {
                            Id = legacyRow.Id,
                            Note = legacyRow.Note,
                            Enabled = legacyRow.Enabled,
                            StartLayer = start,
                            EndLayer = end,
                            Interval = interval
                        }
                    });
            }

            // Seed from the selected row's range, else a default range.
            var seedRange =
                (_table.SelectedItem as ReliefProcessingPlanWindow.RangeDraft)?.Read() ??
                new TELVIBEX.Core.Relief.ReliefProcessingRange();
            // The advanced seed is built from the current draft, this basis and the seed range,
            // then appended with AddAdvanced.
            var basis = Settings.AdvancedBasis(-1, true);
            var seed = ReliefProcessingPlanWindow.CreateAdvancedSeed(Settings.Draft, basis, seedRange);
            if (!Settings.CommitProgramDraft(original, programToCommit.AddAdvanced(seed)))
            {
                _status.Text = Tr.T("ReliefTree_Changed");
                return;
            }

            // Tracks the committed program as the loaded source; the rows and baseline are not
            // reloaded here.
            _source = Settings.Draft.Program;
            _status.Text = "";
        }
        catch (ArgumentException)
        {
            _status.Text = ReliefProcessingPlanWindow.T("InvalidRange");
        }
    }
}

/// <summary>
/// Hosts the fill editor that the settings panel hands out, and releases it on cleanup.
/// </summary>
public sealed class ReliefFillPropertyPanel : PropertyPanel
{
    internal ReliefSettingsPropertyPanel? Settings { get; set; }

    public override void Initialize(BaseObject? instance)
    {
        Header = ReliefProcessingPlanWindow.T("Fill");
        SetResourceReference(StyleProperty, "TELVIBEX.Styles.PropertyPanel");
        // The settings panel supplies the editor; Cleanup sets Content to null and drops Settings.
        Content = Settings!.TakeFillEditor();
    }

    public override void Cleanup()
    {
        Content = null;
        Settings = null;
    }
}
