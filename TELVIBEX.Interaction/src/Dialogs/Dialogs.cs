using System;
using System.Linq;
using System.Windows;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
/// The questions of the program's own paths (updates, legacy import), shown as task dialogs over
/// the main window. True means the user chose to go on.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// A newer version can be had: its title heads the dialog, then the version, the release notes
    /// and where it comes from. Yes downloads it. A mandatory update only offers OK, which goes on;
    /// otherwise No skips the automatic checks (<paramref name="skipClicked"/>) and Cancel asks
    /// again later.
    /// </summary>
    public static bool InformUpdateAvailable(string version, string url, string title, string releaseNotes,
        bool isMandatory, ref bool skipClicked)
    {
        var message = string.Join(Environment.NewLine + Environment.NewLine,
            new[] { version, releaseNotes, url }.Where(text => !string.IsNullOrWhiteSpace(text)));
        if (isMandatory)
        {
            _Show(title, message, Tr.T("Upd_DownloadHeader"), TaskDialogCommonButtons.OK, TaskDialogIcon.Information);
            return true;
        }
        var result = _Show(title, message, Tr.T("Upd_DownloadHeader"),
            TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel, TaskDialogIcon.Information);
        skipClicked = result == TaskDialogResults.No;
        return result == TaskDialogResults.Yes;
    }

    /// <summary>
    /// A plain-text document of the old format is about to be imported into a new workspace.
    /// </summary>
    public static bool ConfirmLegacyPlaintextXdImport(string fileName)
        => _Show(fileName, Tr.T("Cmd_App_ImportLegacyXd_Description"), Tr.T("Cmd_App_ImportLegacyXd_Header"),
            TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No, TaskDialogIcon.Information) == TaskDialogResults.Yes;

    private static TaskDialogResults _Show(string title, string message, string caption, TaskDialogCommonButtons buttons, TaskDialogIcon icon)
        => TaskDialog.ShowMessage(Application.Current?.MainWindow, title, message, caption, buttons, icon);
}
