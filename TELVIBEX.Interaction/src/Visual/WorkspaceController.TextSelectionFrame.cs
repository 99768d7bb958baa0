using TELVIBEX.Interaction.Visual;

namespace TELVIBEX.Interaction;

public partial class WorkspaceController
{
    ThreeDTextSelectionFrame _ThreeDTextSelectionFrame;

    /// <summary>
    /// Draws the frame around the selected texts (or all selected bodies) again, after the
    /// selection, an editor's handles or the view changed.
    /// </summary>
    public void RefreshThreeDTextSelectionFrame()
    {
        if (IsDisposed)
        {
            _ThreeDTextSelectionFrame?.Dispose();
            return;
        }
        (_ThreeDTextSelectionFrame ??= new ThreeDTextSelectionFrame(this)).Update();
    }
}
