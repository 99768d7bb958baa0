using TELVIBEX.Interaction.Dialogs;

namespace TELVIBEX.Interaction;

public sealed partial class ModelController
{
    /// <summary>
    /// Shows the outline offset dialog modally over the program; true when it was accepted.
    /// </summary>
    public bool PresentOffsetDialog(OffsetDialog dialog) => dialog.ShowDialog();
}
