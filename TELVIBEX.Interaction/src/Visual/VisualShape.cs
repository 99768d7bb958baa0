using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;
using ColorExtensions = TELVIBEX.Core.ColorExtensions;

namespace TELVIBEX.Interaction.Visual;

/// <summary>
/// The presentation of a body in the viewer: its transformed BRep as a shape object. Ghosting
/// visuals are the half-transparent, unpickable previews of tools; they are not registered with
/// the workspace's VisualObjectManager and are removed by their owner.
/// </summary>
public partial class VisualShape : VisualObject
{
    [Flags]
    public enum Options
    {
        None = 0,
        /// <summary>
        /// Half transparent and not selectable: a preview.
        /// </summary>
        Ghosting = 1 << 0,
        /// <summary>
        /// Created hidden; it shows once IsHidden is cleared.
        /// </summary>
        Hidden = 1 << 1,
    }

    const double GhostingTransparency = 0.5;

    readonly Options _Options;
    AIS_Shape _AisShape;
    TopoDS_Shape _OverrideBrep;
    bool _IsHidden;
    bool _IsUnmappedFillOutline;
    // The contour of the unmapped fill in the shape's own place, with the outline display's
    // revision and the shape's display signature it was made for.
    TopoDS_Shape _UnmappedFillContour;
    (long Revision, long Signature) _UnmappedFillContourKey;
    readonly List<(AISX_BatchCloud Artwork, bool IsFill)> _SurfaceArtwork = new();

    public VisualShape(WorkspaceController workspaceController, InteractiveEntity entity, Options options)
        : base(workspaceController, entity)
    {
        _Options = options;
        _IsHidden = options.HasFlag(Options.Hidden);
        if (options.HasFlag(Options.Ghosting))
            base.IsSelectable = false;
        Update();
    }

    public override AIS_InteractiveObject AisObject => _AisShape;

    /// <summary>
    /// The separate hatch presentation of a filled 2D shape, or null when the hatch is part of the
    /// main object.
    /// </summary>
    public AIS_InteractiveObject HatchAisObject => null;

    /// <summary>
    /// The artwork projected onto a surface, with whether each cloud is a fill.
    /// </summary>
    public IReadOnlyList<(AISX_BatchCloud Artwork, bool IsFill)> SurfaceArtwork => _SurfaceArtwork;

    /// <summary>
    /// True when a 2D shape is shown only by the outline of its unmapped fill.
    /// </summary>
    public bool IsUnmappedFillOutlinePresentation => _IsUnmappedFillOutline;

    public Options DisplayOptions => _Options;

    /// <summary>
    /// A shape shown instead of the body's own BRep (e.g. a preview of a pending change); null
    /// shows the body.
    /// </summary>
    public TopoDS_Shape OverrideBrep
    {
        get => _OverrideBrep;
        set
        {
            _OverrideBrep = value;
            Update();
        }
    }

    public bool IsHidden
    {
        get => _IsHidden;
        set
        {
            if (_IsHidden == value)
                return;
            _IsHidden = value;
            Update();
        }
    }

    /// <summary>
    /// True for the shapes that are 3D models (solids and meshes), as opposed to 2D drawings.
    /// </summary>
    public static bool Is3DModelShape(Shape shape)
    {
        return shape is MeshShape || shape?.ShapeType is ShapeType.Solid or ShapeType.Mesh;
    }

    TopoDS_Shape GetDisplayedBrep()
    {
        if (_OverrideBrep != null)
            return _OverrideBrep;
        if (_IsUnmappedFillOutline)
            return GetUnmappedFillContour((Body)Entity);
        return (Entity as Body)?.GetTransformedBRep();
    }

    /// <summary>
    /// The display contour of the body's unmapped fill, placed by the body; made again when the
    /// outline display's revision or the shape's display signature has moved on.
    /// </summary>
    TopoDS_Shape GetUnmappedFillContour(Body body)
    {
        var key = (UnmappedFillOutlineDisplay.Revision(WorkspaceController.Workspace), body.Shape.DisplaySignature);
        if (_UnmappedFillContour == null || _UnmappedFillContourKey != key)
        {
            _UnmappedFillContour = UnmappedFillDisplayGeometry.CreateNative(body.Shape);
            _UnmappedFillContourKey = key;
        }
        return _UnmappedFillContour?.Located(
            new TopLoc_Location(body.Shape.GetTransformation()).Multiplied(_UnmappedFillContour.Location()));
    }

    bool IsShown()
    {
        if (_IsHidden || Entity == null)
            return false;
        // Ghosting previews show whatever the state of their body; a registered visual follows the
        // body's and its layer's visibility.
        if (_Options.HasFlag(Options.Ghosting))
            return true;
        // 3D models follow the workspace's model display mode; ByLayer is the rule of 2D drawings.
        if (Entity is Body body && Is3DModelShape(body.Shape))
        {
            switch (WorkspaceController?.ModelDisplay)
            {
                case ModelDisplayMode.Hidden:
                    return false;
                case ModelDisplayMode.All:
                    return true;
                case ModelDisplayMode.DeepEngraving:
                    return WorkspaceController.IsDeepEngravingModel(body);
            }
        }
        return Entity.IsVisible && Entity.Layer?.IsVisible != false;
    }

    public override void Update()
    {
        // Where the workspace draws unmapped fills as their outline, the body shows that contour.
        _IsUnmappedFillOutline = _OverrideBrep == null && Entity is Body body
            && UnmappedFillOutlineDisplay.Applies(WorkspaceController, body);
        var brep = IsShown() ? GetDisplayedBrep() : null;
        if (brep == null || brep.IsNull())
        {
            Remove();
            return;
        }
        if (_AisShape == null)
        {
            _AisShape = new AIS_Shape(brep);
            if (_Options.HasFlag(Options.Ghosting))
                _AisShape.SetTransparency(GhostingTransparency);
            RaiseAisObjectChanged(this);
        }
        else
        {
            _AisShape.Set(brep);
        }
        ApplyLayerColor();
        Display(_AisShape);
    }

    void ApplyLayerColor()
    {
        var layer = Entity?.Layer;
        if (layer != null)
            _AisShape.SetColor(ColorExtensions.ToQuantityColor(layer.Color));
    }

    /// <summary>
    /// Redisplays the object with its current geometry, refreshing colours and aspects only.
    /// </summary>
    public void UpdateDisplay()
    {
        if (_AisShape == null)
            return;
        ApplyLayerColor();
        WorkspaceController?.AisContext?.Redisplay(_AisShape, false);
    }

    /// <summary>
    /// Follows a change of what may be shown or picked (visibility, the view's 2D/3D state).
    /// </summary>
    public void RefreshDisplayState()
    {
        Update();
    }

    /// <summary>
    /// The world box of what is shown; false (with an empty box) when nothing is shown.
    /// </summary>
    public bool TryGetRenderedWorldBounds(out Bnd_Box bounds)
    {
        bounds = new Bnd_Box();
        var context = WorkspaceController?.AisContext;
        if (_AisShape == null || context == null || !context.IsDisplayed(_AisShape))
            return false;
        var brep = GetDisplayedBrep();
        if (brep == null || brep.IsNull())
            return false;
        BRepBndLib.Add(brep, bounds);
        return !bounds.IsVoid();
    }

    /// <summary>
    /// The objects a transform preview moves together: the shape, its hatch and its artwork.
    /// </summary>
    public IEnumerable<AIS_InteractiveObject> EnumerateTransformAisObjects()
    {
        if (_AisShape != null)
            yield return _AisShape;
        if (HatchAisObject != null)
            yield return HatchAisObject;
        foreach (var (artwork, _) in _SurfaceArtwork)
        {
            if (!ReferenceEquals(artwork, HatchAisObject))
                yield return artwork;
        }
    }

    /// <summary>
    /// Shows the body stretched by the factors about the anchor, until the next Update.
    /// </summary>
    public void ApplyStretchScale(double scaleX, double scaleY, double scaleZ, Pnt anchor)
    {
        var brep = GetDisplayedBrep();
        if (_AisShape == null || brep == null || brep.IsNull())
            return;
        var transformation = new gp_GTrsf();
        transformation.SetValue(1, 1, scaleX);
        transformation.SetValue(2, 2, scaleY);
        transformation.SetValue(3, 3, scaleZ);
        transformation.SetTranslationPart(new XYZ(anchor.X * (1 - scaleX), anchor.Y * (1 - scaleY), anchor.Z * (1 - scaleZ)));
        var stretched = new BRepBuilderAPI_GTransform(brep, transformation).Shape();
        if (stretched == null || stretched.IsNull())
            return;
        _AisShape.Set(stretched);
        Display(_AisShape);
    }

    public override void Remove()
    {
        var context = WorkspaceController?.AisContext;
        if (context == null)
            return;
        foreach (var obj in EnumerateTransformAisObjects())
            context.Remove(obj, false);
    }
}
