using System.Windows;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction;

public sealed partial class ModelController
{
    /// <summary>
    /// Asks whether to save the unsaved documents before they close: Yes saves each one (a
    /// document that has no file yet, or whose save fails, keeps the program open), No drops the
    /// changes, Cancel keeps the program open.
    /// </summary>
    partial void AskCloseApproval(IReadOnlyList<Model> unsaved, bool includeNonModal, ref bool approved)
    {
        var names = string.Join(Environment.NewLine, unsaved.Select(m => string.IsNullOrEmpty(m.FilePath) ? "-" : m.FilePath));
        var answer = TaskDialog.ShowMessage(Application.Current?.MainWindow!, Strings.Dlg_SaveChangesQ,
            Strings.Dlg_SaveChangesBody + Environment.NewLine + names, Strings.Dlg_UnsavedChanges,
            TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel, TaskDialogIcon.Warning);
        if (answer == TaskDialogResults.No)
        {
            approved = true;
            return;
        }
        if (answer != TaskDialogResults.Yes)
            return;
        approved = unsaved.All(SaveModel);
    }
}
