using TELVIBEX.Interaction.Panels.Relief;

namespace TELVIBEX.Interaction;

public partial class WorkspaceController
{
    ReliefPolishingViewportDisplay _ReliefPolishingDisplay;

    /// <summary>
    /// The viewport preview of the polishing curves of relief bodies, made on first use.
    /// </summary>
    internal ReliefPolishingViewportDisplay ReliefPolishingDisplay =>
        IsDisposed ? null : _ReliefPolishingDisplay ??= new ReliefPolishingViewportDisplay(this);
}
