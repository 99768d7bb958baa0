using System;
using System.Windows;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
/// The error messages of the file and command paths, shown as task dialogs over the main window.
/// The file path goes above the explanation, so the user sees which file is meant.
/// </summary>
public static class ErrorDialogs
{
    public static void CannotLoadFile(string fileName)
        => _Show(Strings.Err_LoadFile_Main, _WithFile(fileName, Strings.Err_LoadFile_Body), Strings.Err_LoadFile_Title,
            TaskDialogCommonButtons.OK, TaskDialogIcon.Error);

    public static void FileLoadedWithErrors(string fileName)
        => _Show(Strings.Err_FileLoadedWithErrors_Main, _WithFile(fileName, Strings.Err_FileLoadedWithErrors_Body), Strings.Err_FileLoading_Title,
            TaskDialogCommonButtons.OK, TaskDialogIcon.Warning);

    /// <summary>
    /// The file was written by a newer version. True when the user chose to go on.
    /// </summary>
    public static bool FileVersionIsNewer(string fileName)
        => _Show(Strings.Err_FileNewer_Main, _WithFile(fileName, Strings.Err_FileNewer_Body), Strings.Err_FileLoading_Title,
            TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No, TaskDialogIcon.Warning) == TaskDialogResults.Yes;

    /// <summary>
    /// The file is a plain-text document of the old format: it opens through the legacy import
    /// command only, which the message names.
    /// </summary>
    public static void LegacyPlaintextRequiresImport(string fileName)
        => _Show(Strings.Err_LoadFile_Main, _WithFile(fileName, Tr.T("Cmd_App_ImportLegacyXd_Description")), Strings.Err_LoadFile_Title,
            TaskDialogCommonButtons.OK, TaskDialogIcon.Information);

    public static void CannotImportLegacyPlaintext(string fileName)
        => _Show(Strings.Err_Import_Main, _WithFile(fileName, Strings.Err_Import_Body), Tr.T("Cmd_App_ImportLegacyXd_Header"),
            TaskDialogCommonButtons.OK, TaskDialogIcon.Error);

    public static void CannotImport(string fileName)
        => _Show(Strings.Err_Import_Main, _WithFile(fileName, Strings.Err_Import_Body), Strings.Err_Import_Title,
            TaskDialogCommonButtons.OK, TaskDialogIcon.Error);

    /// <summary>
    /// The exporter refused to write the file.
    /// </summary>
    public static void CannotExport(string fileName)
        => _Show(Strings.Err_Export_Main, _WithFile(fileName, Strings.Err_Export_Body), Strings.Err_Export_Title,
            TaskDialogCommonButtons.OK, TaskDialogIcon.Error);

    /// <summary>
    /// No importer lists the file's extension.
    /// </summary>
    public static void CannotImportUnsupportedFormat(string fileName)
        => _Show(Strings.Err_Import_Main, _WithFile(fileName, Tr.T("Exchange_ImporterMissing")), Strings.Err_Import_Title,
            TaskDialogCommonButtons.OK, TaskDialogIcon.Error);

    /// <summary>
    /// A file of the recent list is gone. True when the user wants it taken off the list.
    /// </summary>
    public static bool RecentFileNotFound(string fileName)
        => _Show(Strings.Err_RecentNotFound_Main, _WithFile(fileName, Strings.Err_RecentNotFound_Body), Strings.Err_RecentNotFound_Title,
            TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No, TaskDialogIcon.Warning) == TaskDialogResults.Yes;

    /// <summary>
    /// A command threw; message is the exception's text, the generic one when empty.
    /// </summary>
    public static void CommandExecutionFailed(string message)
        => _Show(Strings.Err_CmdFailed_Main, string.IsNullOrWhiteSpace(message) ? Strings.Err_CmdFailed_Body : message, Strings.Err_CmdFailed_Title,
            TaskDialogCommonButtons.OK, TaskDialogIcon.Error);

    private static string _WithFile(string fileName, string text)
        => string.IsNullOrEmpty(fileName) ? text : fileName + Environment.NewLine + Environment.NewLine + text;

    private static TaskDialogResults _Show(string title, string message, string caption, TaskDialogCommonButtons buttons, TaskDialogIcon icon)
        => TaskDialog.ShowMessage(Application.Current?.MainWindow, title, message, caption, buttons, icon);
}
