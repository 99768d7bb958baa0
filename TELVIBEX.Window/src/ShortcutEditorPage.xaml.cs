/*
 * Provides a WPF page for editing keyboard shortcuts, writing changes into the editor's draft
 * profile and keeping a copy of the last accepted draft to tell whether edits are pending.
 * Choosing a category or typing in the search box rebuilds the command rows. Picking a row enables
 * the capture controls and resets any captured key. Set, Clear and Restore pass their change to
 * the editor and, if it is accepted, rebuild the rows so the new gesture shows. AcceptChanges
 * makes the current draft the new baseline.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Interaction;

namespace TELVIBEX.Window;

public partial class ShortcutEditorPage : UserControl
{
    private ShortcutProfile _saved;
    private Key _key;
    private ModifierKeys _modifiers;
    internal ShortcutProfileEditor Editor { get; }

    internal ShortcutEditorPage(
        ShortcutProfileEditor editor)
    {
        Editor = editor;
        _saved = editor.Draft.Copy();
        InitializeComponent();
        // Built-in categories keep this fixed order but only appear if some command uses them.
        // Other categories follow alphabetically, and "AllCommands" is placed first; commands in
        // "Run" and "Macros" give AllCommands, Run, Macros.
        var builtIns = new[] { "File", "Edit", "Draw", "Image", "Color", "Run", "View", "Window", "Help", "General" };
        var present = editor.Commands.Select(command => command.Category).ToHashSet(StringComparer.Ordinal);
        CategoryList.ItemsSource = builtIns.Where(present.Contains)
            .Concat(present.Except(builtIns).OrderBy(name => name))
            .Prepend("AllCommands")
            .Select(name => new Category(name, WorkbookToolsText.T(name))).ToArray();
        CategoryList.SelectedValue = "AllCommands";
    }

    /// <summary>
    /// Equal counts plus every draft entry matching by id, key and modifiers means no change, since
    /// with equal counts an id dropped from the draft forces some draft id to be missing from the
    /// baseline.
    /// </summary>
    internal bool HasPending =>
        Editor.Draft.Bindings.Count != _saved.Bindings.Count
        || Editor.Draft.Bindings.Any(entry =>
            !_saved.Bindings.TryGetValue(entry.Key, out var saved)
            || saved.Key != entry.Value.Key
            || saved.Modifiers != entry.Value.Modifiers);
    internal void AcceptChanges()
    {
        // Resetting the baseline makes HasPending false until the draft is edited again.
        _saved = Editor.Draft.Copy();
        StatusText.Text = WorkbookToolsText.T("Saved");
    }

    private void RefreshRows()
    {
        // Returns early if the list control is not yet assigned or no category is selected.
        if (CommandList is null || CategoryList.SelectedValue is not string category)
            return;
        // The previous selection is kept by id where it survives filtering, otherwise the first
        // row is selected, or none if no rows remain.
        var selected = (CommandList.SelectedItem as Row)?.Definition.Id;
        // An empty filter matches every command. The filter is checked against the title and the
        // localized category name.
        var filter = SearchBox.Text?.Trim() ?? "";
        var rows = Editor.Commands
            .Where(command => category == "AllCommands" || command.Category == category)
            .Where(command => command.Title.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || WorkbookToolsText.T(command.Category).Contains(filter, StringComparison.CurrentCultureIgnoreCase))
            .Select(command => new Row(command, command.Title, Editor.Get(command).Display))
            .OrderBy(row => row.Title)
            .ToArray();
        CommandList.ItemsSource = rows;
        CommandList.SelectedItem = rows.FirstOrDefault(row => row.Definition.Id == selected) ?? rows.FirstOrDefault();
    }

    private void CommandList_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (CommandList.View is not GridView view || view.Columns.Count != 2)
            return;
        // The total width, less 28 units, is split 65/35, so a list 428 wide gives columns of 260
        // and 140.
        var width = Math.Max(0, CommandList.ActualWidth - 28);
        view.Columns[0].Width = width * 0.65;
        view.Columns[1].Width = width * 0.35;
    }
    private void Category_OnChanged(object sender, SelectionChangedEventArgs e) => RefreshRows();
    private void Search_OnChanged(object sender, TextChangedEventArgs e) => RefreshRows();
    private void Selection_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early if the buttons are not yet assigned.
        if (SetButton is null) return;
        var editable = (CommandList.SelectedItem as Row)?.Definition.Editable ?? false;
        CaptureBox.IsEnabled = SetButton.IsEnabled = ClearButton.IsEnabled = RestoreButton.IsEnabled = editable;
        // Clears the captured gesture so a key captured for one command is never set on another.
        _key = Key.None; _modifiers = ModifierKeys.None; CaptureBox.Text = "";
    }

    private void Capture_OnKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A press of a modifier alone is ignored, so capture waits for a real key, and the
        // modifiers held at that moment are recorded with it.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;
        _key = key;
        _modifiers = Keyboard.Modifiers;
        CaptureBox.Text = new ShortcutGesture { Key = _key, Modifiers = _modifiers }.Display;
    }

    private void Set_OnClick(object sender, RoutedEventArgs e)
    {
        if (_key == Key.None)
            StatusText.Text = WorkbookToolsText.T("CaptureHint");
        else Assign(_key, _modifiers);
    }

    /// <summary>
    /// Key.None with no modifiers is passed as the unbound state.
    /// </summary>
    private void Clear_OnClick(object sender, RoutedEventArgs e) => Assign(Key.None, ModifierKeys.None);

    private void Assign(Key key, ModifierKeys modifiers)
    {
        if (CommandList.SelectedItem is not Row row) return;
        var ok = Editor.TrySet(row.Definition, key, modifiers, out var error);
        // On failure the editor's error is shown and the rows are left as they were.
        StatusText.Text = ok ? WorkbookToolsText.T("PendingApply") : error;
        if (ok) RefreshRows();
    }

    private void Restore_OnClick(object sender, RoutedEventArgs e)
    {
        if (CommandList.SelectedItem is not Row row) return;
        var ok = Editor.Restore(row.Definition, out var error);
        StatusText.Text = ok ? WorkbookToolsText.T("PendingApply") : error;
        if (ok) RefreshRows();
    }
    private void RestoreAll_OnClick(object sender, RoutedEventArgs e)
    {
        Editor.RestoreAll();
        RefreshRows();
        StatusText.Text = WorkbookToolsText.T("PendingApply");
    }
    internal sealed record Row(ShortcutRegistration Definition, string Title, string Gesture);

    internal sealed record Category(string Key, string Title);
}
