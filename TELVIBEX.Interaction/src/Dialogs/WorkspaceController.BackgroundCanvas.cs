using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Visual;

namespace TELVIBEX.Interaction;

/// <summary>
/// The image shown behind the workspace, as the background canvas dialog sets it.
/// </summary>
public partial class WorkspaceController
{
    private BackgroundCanvasSettings? _BackgroundCanvas;
    private BackgroundCanvasVisual? _BackgroundCanvasVisual;

    /// <summary>
    /// Null until the user sets a background canvas. Setting it shows the canvas in the view, or
    /// takes it out when it is disabled or has no image.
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
            (_BackgroundCanvasVisual ??= new BackgroundCanvasVisual(this)).Update();
            Invalidate();
        }
    }
}
