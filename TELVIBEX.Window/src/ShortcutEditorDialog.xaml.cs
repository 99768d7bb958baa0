/*
 * Modal dialog that hosts a ShortcutEditorPage. Open builds the editor from the locally stored
 * profile and passes a save callback that returns null on success or the error text otherwise.
 * Apply passes pending edits and that callback to the editor's TryApply against the live
 * ShortcutHandler, then accepts the edits on success or shows the error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Interaction;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

/// <summary>作业区快捷键编辑对话框：复用共享的 <see cref="ShortcutEditorPage"/>，
/// 以模态窗口承载，profile 保存到本机用户配置（SettingsKey "SOLROVIA.Shortcuts"）。</summary>
public partial class ShortcutEditorDialog : Dialog
{
    private readonly ShortcutHandler _handler;
    /// <summary>
    /// Returns null when saving succeeds, or the error message to display.
    /// </summary>
    private readonly Func<ShortcutProfile, string?> _save;

    internal ShortcutEditorPage EditorPage { get; }

    internal ShortcutEditorDialog(ShortcutProfileEditor editor, ShortcutHandler handler, Func<ShortcutProfile, string?> save)
        : base(null!)
    {
        _handler = handler;
        _save = save;

        InitializeComponent();

        EditorPage = new ShortcutEditorPage(editor);
        Content = EditorPage;
    }

    internal static void Open(System.Windows.Window? owner)
    {
        var context = AppContext.Current;
        if (context is null)
        {
            // Without an AppContext no dialog is shown.
            return;
        }

        var dialog = new ShortcutEditorDialog(
            ShortcutDefinition.CreateEditor(context.LoadLocalSettings<ShortcutProfile>("SOLROVIA.Shortcuts")),
            context.ShortcutHandler,
            profile => context.TrySaveLocalSettings("SOLROVIA.Shortcuts", profile, out var error) ? null : error);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        // Blocks until the dialog closes.
        dialog.ShowDialog();
    }

    private void Apply_OnClick(object sender, RoutedEventArgs e)
    {
        // With no pending edits, Apply does nothing.
        if (!EditorPage.HasPending)
        {
            return;
        }

        if (EditorPage.Editor.TryApply(_handler, _save, out var error))
        {
            // Runs only after TryApply succeeds; on failure the page's edits are left untouched
            // and the error is shown in StatusText.
            EditorPage.AcceptChanges();
        }
        else
        {
            EditorPage.StatusText.Text = error;
        }
    }
}
