/*
 * Provides the two history-settings prompts. One asks for a record file path through the system
 * open-file dialog, and the other asks for a day count through the history settings dialog. Each
 * returns null when the user cancels.
 */
using TELVIBEX.Core.Shapes;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using Microsoft.Win32;

namespace TELVIBEX.Interaction.Dialogs
{
    /// <summary>
    /// AutoText 历史设置的对话框实现（OpenFileDialog 选路径、历史天数输入）。
    /// </summary>
    internal sealed class AutoTextHistoryDialogs : IAutoTextHistoryDialogs
    {
        public string? PickRecordPath(System.Windows.Window? owner, string path)
        {
            // CheckFileExists is off, so a file that does not exist yet can be named. The current
            // path is preselected as the file name.
            var dlg = new OpenFileDialog
            {
                Title = Tr.T("AtHistory_Browse"),
                Filter = Tr.T("AtHistory_Filter"),
                DefaultExt = ".jsonl",
                AddExtension = true,
                CheckFileExists = false,
                Multiselect = false,
                FileName = path
            };
            return dlg.ShowDialog(owner) == true ? dlg.FileName : null;
        }

        public int? PickDays(System.Windows.Window? owner, int days)
        {
            var dialog = new AutoTextHistorySettingsDialog(days) { Owner = owner };
            // MarkingRecordDays is read only after a true result, which the OK handler grants only
            // for a validated count.
            return dialog.ShowDialog() == true ? dialog.MarkingRecordDays : null;
        }
    }
}
