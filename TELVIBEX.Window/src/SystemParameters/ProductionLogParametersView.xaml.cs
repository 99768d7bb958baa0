/*
 * Backs a settings page that edits production-log options kept in the parent session's local
 * store, holding an untouched baseline and a mutable draft. The constructor loads the baseline,
 * copies it into the draft and fills the checkbox, path box and summary from it. The details
 * dialog replaces the draft, while the browse button only changes the path text.
 * CapturePendingEdits merges the controls into a copy of the draft, validates it, and publishes it
 * in PendingSettings only when its encoded form differs from the baseline. EditDetails and
 * PickPath, when set, are used instead of the modal dialogs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>Production-log page backed by the parent's shared application-options session.</summary>
public partial class ProductionLogParametersView : UserControl
{
    private readonly ApplicationOptionsSession _application;
    private readonly ProductionLogSettings _initial;
    /// <summary>
    /// Set when loading failed; it blocks the details and browse handlers and makes capture succeed
    /// with no pending settings.
    /// </summary>
    private readonly bool _unreadable;
    /// <summary>
    /// Holds the details edits only; the enabled flag and path are read from the controls at
    /// capture time.
    /// </summary>
    private ProductionLogSettings _draft;

    /// <summary>Captured draft, or <c>null</c> when unchanged or invalidly edited.</summary>
    internal ProductionLogSettings PendingSettings { get; private set; }

    /// <summary>
    /// Optional replacement for showing the details dialog modally.
    /// </summary>
    internal Func<ProductionLogDetailsDialog, bool?> EditDetails { get; set; }
    internal Func<string, string> PickPath { get; set; }

    internal ProductionLogParametersView(ApplicationOptionsSession application)
    {
        _application = application;
        InitializeComponent();
        try
        {
            // A null result from the store falls back to default settings.
            _initial = application.LoadLocal<ProductionLogSettings>("ProductionLogSettings")
                       ?? new ProductionLogSettings();
        }
        catch (Exception exc) when (exc is IOException or InvalidDataException
                                         or UnauthorizedAccessException or ArgumentException)
        {
            // Keep a safe default page, ignore the unreadable local file, and make
            // editing/capture impossible so Save cannot overwrite it.
            _initial = new ProductionLogSettings();
            _unreadable = true;
            LogReadError.Visibility = Visibility.Visible;
            LogFields.IsEnabled = false;
        }
        // Copying keeps the baseline unchanged, so CapturePendingEdits can still compare against
        // what was loaded.
        _draft = _initial.Copy();
        LogEnabled.IsChecked = _draft.Enabled;
        LogPath.Text = _draft.FilePath;
        UpdateSummary();
        // The runtime error is refreshed on every Loaded event rather than once in the
        // constructor.
        Loaded += (_, _) =>
        {
            // The logging status's last error takes precedence over the load error; when neither
            // is present the message is collapsed.
            var runtimeError = CoreContext.Current?.ProductionLoggingStatus?.LastError
                               ?? CoreContext.Current?.ProductionLogLoadError;
            LogRuntimeError.Text = string.IsNullOrEmpty(runtimeError)
                ? ""
                : $"{Tr.T("ProdLog_WriteFailed")} {runtimeError}";
            LogRuntimeError.Visibility = string.IsNullOrEmpty(runtimeError) ? Visibility.Collapsed : Visibility.Visible;
        };
    }

    /// <summary>
    /// Returns false when the session is closed or validation fails; true with a null
    /// PendingSettings means there is nothing to save for this page.
    /// </summary>
    internal bool CapturePendingEdits()
    {
        if (_application.Closed)
        {
            return false;
        }

        if (_unreadable)
        {
            PendingSettings = null;
            return true;
        }

        // Working on a copy leaves _draft intact when validation fails.
        var draft = _draft.Copy();
        draft.Enabled = LogEnabled.IsChecked ?? false;
        draft.FilePath = LogPath.Text.Trim();
        try { draft.Validate(); }
        catch (ArgumentException)
        {
            // A blank path gets its own message; any other ArgumentException from Validate shows
            // the generic invalid-settings text.
            LogValidation.Text = Tr.T(string.IsNullOrWhiteSpace(draft.FilePath)
                ? "ProdLog_PathRequired" : "ProdLog_InvalidSettings");
            LogValidation.Visibility = Visibility.Visible;
            PendingSettings = null;
            return false;
        }

        LogValidation.Visibility = Visibility.Collapsed;
        // Comparing encoded forms means edits that are made and then undone still yield null.
        PendingSettings = ApplicationOptionsSession.Encode(draft).SequenceEqual(
            ApplicationOptionsSession.Encode(_initial)) ? null : draft;
        return true;
    }

    private void Details_OnClick(object sender, RoutedEventArgs e)
    {
        if (_unreadable || _application.Closed) return;
        // The button's Tag must hold a ProductionLogEditorMode name; Enum.Parse throws on anything
        // else.
        var mode = Enum.Parse<ProductionLogEditorMode>((string)((Button)sender).Tag);
        var dialog = new ProductionLogDetailsDialog(_draft, mode);
        bool? ok;
        if (EditDetails is null)
        {
            dialog.Owner = System.Windows.Window.GetWindow(this);
            ok = dialog.ShowDialog();
        }
        else
        {
            ok = EditDetails(dialog);
        }
        // Only an accepted dialog with a result replaces the draft; cancelling keeps the previous
        // draft.
        if (ok == true && dialog.Result is not null)
        {
            _draft = dialog.Result.Copy();
            UpdateSummary();
        }
    }

    private void Browse_OnClick(object sender, RoutedEventArgs e)
    {
        if (_unreadable || _application.Closed) return;
        string selected;
        if (PickPath is null)
        {
            // Overwrite prompts and path checks are off, so an existing log file or a folder that
            // does not exist yet can be chosen.
            var dialog = new SaveFileDialog { FileName = LogPath.Text, DefaultExt = ".log",
                                              Filter = Tr.T("ProdLog_FileFilter"), Title = Tr.T("ProdLog_Browse"),
                                              OverwritePrompt = false, CheckPathExists = false };
            selected = dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true ? dialog.FileName : null;
        }
        else
        {
            selected = PickPath(LogPath.Text);
        }
        // A cancelled pick leaves the text as it was; the chosen path is only validated at
        // capture.
        if (selected is not null) LogPath.Text = selected;
    }

    private void UpdateSummary()
    {
        // Counts how many of the listed event kinds have at least one bit set in the Events flags,
        // so two matching kinds show 2.
        var events = ProductionLogDetailsDialog.EventKinds.Count(kind => (_draft.Events & kind) != 0);
        // The second line depends on Limit: line limits show archive or tail text according to
        // ArchiveOnLineLimit, and an unknown limit shows the invalid-settings text.
        LogSummary.Text = string.Format(Tr.T("ProdLog_EventSummary"), events) + Environment.NewLine +
            _draft.Limit switch
            {
                ProductionLogLimit.Lines => _draft.ArchiveOnLineLimit
                    ? string.Format(Tr.T("ProdLog_ArchiveSummary"), _draft.MaximumLines)
                    : string.Format(Tr.T("ProdLog_TailSummary"), _draft.MaximumLines),
                ProductionLogLimit.Bytes => string.Format(Tr.T("ProdLog_BytesSummary"), _draft.MaximumKilobytes),
                ProductionLogLimit.Days => string.Format(Tr.T("ProdLog_DaysSummary"), _draft.MaximumDays),
                _ => Tr.T("ProdLog_InvalidSettings")
            };
    }
}
