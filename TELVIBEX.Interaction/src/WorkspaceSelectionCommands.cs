using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// Commands that change the selection of the current workspace as a whole.
    /// </summary>
    public static class WorkspaceSelectionCommands
    {
        /// <summary>
        /// Selects every visible object of the document; not while a tool runs, which has its own
        /// use of the selection.
        /// </summary>
        public static ActionCommand SelectAll { get; } = new(
            () => CommandHelper.Selection?.SelectDocumentObjects(false, null),
            () => CommandHelper.CanEditObject() && InteractiveContext.Current.WorkspaceController.CurrentTool == null)
        {
            Header = () => Strings.ModP_SelectAll,
            Title = () => Strings.ModP_SelectAll,
            Icon = () => "Edit-SelectAll"
        };
    }
}
