using TELVIBEX.Interaction.Dialogs;

namespace TELVIBEX.Interaction;

/// <summary>
/// The image shown behind the workspace, as the background canvas dialog sets it.
/// </summary>
public partial class WorkspaceController
{
    private BackgroundCanvasSettings? _BackgroundCanvas;

    /// <summary>
    /// Null until the user sets a background canvas.
    /// </summary>
    public BackgroundCanvasSettings? BackgroundCanvas
    {
        get => _BackgroundCanvas;
        set
        {
            if (ReferenceEquals(_BackgroundCanvas, value))
                return;
            _BackgroundCanvas = value;
            _Raise();
            Invalidate();
        }
    }
}
