/*
 * Shows a photograph as a flat textured rectangle in the current workspace, centred on the origin
 * in the XY plane and sized in millimetres. All state is static, so at most one preview exists at
 * a time, and Show always hides the previous preview first. The workspace and context that own the
 * preview are recorded, so Hide removes it from the context it was added to even if the current
 * workspace has changed since then. HideOwnedBy lets a workspace drop only its own preview. Any
 * failure returns false and releases whatever was partly set up.
 */
using System.Windows;
using TELVIBEX.Interaction.Editors.Toolkits;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Renders the accepted source photograph as a borderless texture-mapped face
/// in the item’s real coordinates.
/// </summary>
public static class ReliefPhotoViewportPreview
{
    private const int TexturedDisplayMode = 3;

    private static AIS_TexturedShape? _photoAis;
    private static Image_PixMap? _photoPixels;
    private static WorkspaceController? _ownerWorkspace;
    private static AIS_InteractiveContext? _ownerContext;

    public static bool Show(
        string sourcePath,
        double widthMm,
        double heightMm,
        bool fitView = true)
    {
        // Hiding first means that every early return below leaves no preview on screen.
        Hide();
        // Rejects non-finite sizes and sizes of 1e-6 mm or less.
        if (string.IsNullOrWhiteSpace(sourcePath)
            || !double.IsFinite(widthMm)
            || !double.IsFinite(heightMm)
            || widthMm <= 1e-6
            || heightMm <= 1e-6)
            return false;

        WorkspaceController? wc = InteractiveContext.Current?.WorkspaceController;
        AIS_InteractiveContext? ic = wc?.AisContext;
        if (ic is null || ic.IsDisposed())
            return false;

        try
        {
            string fullPath = ImageImportSupport.NormalizeToLoadablePath(sourcePath);
            if (string.IsNullOrWhiteSpace(fullPath))
                return false;

            _photoPixels = ImageCache.LoadCachedImage(fullPath, flip: false);
            if (_photoPixels is null)
                return false;

            // For example, 40 x 30 mm gives a face from -20 to 20 in X and from -15 to 15 in Y,
            // lying on the plane with a +Z normal.
            double halfWidth = widthMm * 0.5;
            double halfHeight = heightMm * 0.5;
            Ax3 localAxes = new(Pnt.Origin, new Dir(0, 0, 1));
            Pln localSurface = new(localAxes);
            TopoDS_Face face = new BRepBuilderAPI_MakeFace(
                localSurface,
                -halfWidth,
                halfWidth,
                -halfHeight,
                halfHeight).Face();
            AIS_TexturedShape textured = new(face);
            textured.SetTexturePixMap(_photoPixels);
            textured.SetTextureMapOn();
            // The image is drawn once, without tiling, and without modulation by the shape's
            // material colour.
            textured.SetTextureRepeat(false);
            textured.DisableTextureModulate();
            textured.SetDisplayMode(TexturedDisplayMode);

            // Ownership is recorded before Display so that, if Display throws, the Hide in the
            // catch block can still remove the shape from this context.
            _ownerWorkspace = wc;
            _ownerContext = ic;
            _photoAis = textured;
            ic.Display(textured, false);
            // Deactivating the shape removes its selection modes, so the photo cannot be picked.
            ic.Deactivate(textured);

            if (fitView)
            {
                // Fit failures are ignored, and the preview stays shown.
                try
                {
                    ViewportController? vpc = wc!.ActiveViewControlller;
                    vpc?.V3dView?.FitAll(0.1, false);
                    vpc?.V3dView?.ZFitAll(1.0);
                }
                catch { }
            }

            try { wc!.Invalidate(false, false); } catch { }
            return true;
        }
        catch
        {
            // Resets the fields set so far, including the cached pixel handle.
            Hide();
            return false;
        }
    }

    internal static void HideOwnedBy(WorkspaceController workspace)
    {
        if (ReferenceEquals(_ownerWorkspace, workspace))
            Hide();
    }

    public static void Hide()
    {
        // The fields are cleared before any removal is attempted, so the preview state is reset
        // even if a later step fails.
        WorkspaceController? workspace = _ownerWorkspace;
        AIS_InteractiveContext? context = _ownerContext;
        _ownerWorkspace = null;
        _ownerContext = null;

        if (_photoAis is not null)
        {
            try
            {
                // Removal is skipped when the owning context is already disposed, but the AIS
                // object is still disposed.
                if (context is not null && !context.IsDisposed())
                    context.Remove(_photoAis, false);
            }
            catch { }
            try { _photoAis.Dispose(); } catch { }
            _photoAis = null;
        }

        // The pixel map comes from the image cache; only drop this preview's handle.
        _photoPixels = null;

        // Redraws the workspace that owned the preview, not whichever workspace is current now.
        try { workspace?.Invalidate(false, false); } catch { }
    }
}
