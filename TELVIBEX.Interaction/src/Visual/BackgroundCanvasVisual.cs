using TELVIBEX.Interaction.Editors.Toolkits;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Visual;

/// <summary>
/// The workspace's background canvas: a face of the canvas size in the XY plane, centred on the
/// offset and turned by the rotation (degrees) about its centre, with the image as its texture.
/// It is shown while the canvas is enabled with an image that loads, and the pointer passes
/// through it.
/// </summary>
public sealed class BackgroundCanvasVisual : VisualObject
{
    const int TexturedDisplayMode = 3;

    AIS_TexturedShape _AisShape;

    public BackgroundCanvasVisual(WorkspaceController workspaceController)
        : base(workspaceController, null)
    {
        IsSelectable = false;
    }

    public override AIS_InteractiveObject AisObject => _AisShape;

    /// <summary>
    /// Takes the shown canvas out and shows the workspace's current one, if any.
    /// </summary>
    public override void Update()
    {
        Remove();
        _AisShape = null;
        var settings = WorkspaceController.BackgroundCanvas;
        // A face needs a size; the image cache owns the pixel map it hands out.
        var pixels = settings is { IsEnabled: true, Width: > 0, Height: > 0 }
            ? ImageCache.LoadCachedImage(ImageImportSupport.NormalizeToLoadablePath(settings.ImagePath), flip: false)
            : null;
        if (pixels == null)
            return;
        double angle = settings.Rotation * Math.PI / 180;
        var axes = new Ax3(new Pnt(settings.OffsetX, settings.OffsetY, 0), new Dir(0, 0, 1), new Dir(Math.Cos(angle), Math.Sin(angle), 0));
        double halfWidth = settings.Width / 2, halfHeight = settings.Height / 2;
        var face = new BRepBuilderAPI_MakeFace(new Pln(axes), -halfWidth, halfWidth, -halfHeight, halfHeight).Face();
        _AisShape = new AIS_TexturedShape(face);
        // A textured shape maps its texture once over the face unless told otherwise.
        _AisShape.SetTexturePixMap(pixels);
        _AisShape.SetDisplayMode(TexturedDisplayMode);
        RaiseAisObjectChanged(this);
        Display(_AisShape);
    }
}
