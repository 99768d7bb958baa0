using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// What the workspace commands switch and measure: the selection shown alone, the height ruler
/// of the 3D view, the bounding outline, and the boxes to fit the view to.
/// </summary>
public partial class WorkspaceController : IContextMenuItemProvider
{
    private HashSet<InteractiveEntity>? _IsolatedEntities;

    /// <summary>
    /// The workspace's own entries of the viewport's context menu, ahead of the tool's or the
    /// editor's: the clipboard commands on the selection.
    /// </summary>
    public void EnrichContextMenu(ContextMenuItems itemList)
    {
        itemList.AddCommand(WorkspaceCommands.CutToClipboard);
        itemList.AddCommand(WorkspaceCommands.CopyToClipboard);
        itemList.AddCommand(WorkspaceCommands.PasteFromClipboard);
        itemList.AddCommand(WorkspaceCommands.DuplicateEntity);
    }
    private bool _ShowThreeDHeightRuler;
    private bool _ShowBoundingOutline;
    private BoundingOutline? _BoundingOutline;

    /// <summary>
    /// True while only the isolated entities are shown.
    /// </summary>
    public bool IsSelectionIsolated => _IsolatedEntities != null;

    /// <summary>
    /// The 3D view measures the height of the models over the ground.
    /// </summary>
    public bool ShowThreeDHeightRuler
    {
        get => _ShowThreeDHeightRuler;
        set
        {
            if (_ShowThreeDHeightRuler == value)
                return;
            _ShowThreeDHeightRuler = value;
            _Raise();
            Invalidate();
        }
    }

    /// <summary>
    /// The bounding outline of the selected objects is drawn.
    /// </summary>
    public bool ShowBoundingOutline
    {
        get => _ShowBoundingOutline;
        set
        {
            if (_ShowBoundingOutline == value)
                return;
            _ShowBoundingOutline = value;
            _Raise();
            // The outline follows the redraw requests: the one below draws or erases it.
            _BoundingOutline ??= new BoundingOutline(this);
            Invalidate();
        }
    }

    /// <summary>
    /// Shows the entities alone and hides the others; null shows everything again.
    /// </summary>
    public void SetIsolatedEntities(IEnumerable<InteractiveEntity>? entities)
    {
        _IsolatedEntities = entities == null ? null : new HashSet<InteractiveEntity>(entities);
        foreach (var visual in VisualObjects.GetAll().OfType<VisualShape>())
        {
            if (visual.Entity != null)
                visual.IsHidden = _IsolatedEntities != null && !_IsolatedEntities.Contains(visual.Entity);
        }
        _Raise(nameof(IsSelectionIsolated));
        Invalidate();
    }

    /// <summary>
    /// The selection as the editing commands judge it, taken anew at each read.
    /// </summary>
    internal SelectionCommandState SelectionCommandState => SelectionCommandState.Create(Selection.SelectedEntities, Workspace.Model);

    /// <summary>
    /// A member of a selected group is picked inside it, so the selection is not of whole objects.
    /// </summary>
    public bool HasSelectedGroupChild() => SelectionCommandState.HasSelectedGroupChild;

    /// <summary>
    /// Switches between the normal 3D mode and the plane (2D) mode: the mode flag is set, then
    /// applyPlaneLock locks or unlocks the working plane and the view, the shapes are redrawn
    /// where the unmapped-fill outline display is on (it draws outlines in the normal 3D mode
    /// only), and the selection drops what the new mode does not show. With updateEditor the
    /// editor of the selection is rebuilt for the new mode.
    /// </summary>
    public void ChangePlaneMode(bool normalThreeDMode, Action? applyPlaneLock, bool updateEditor = false)
    {
        SetNormalThreeDModeActive(normalThreeDMode, updateEditor);
        applyPlaneLock?.Invoke();
        if (UnmappedFillOutlineDisplay.IsEnabled(Workspace))
            foreach (var visual in VisualObjects.GetAll().OfType<VisualShape>())
                visual.Update();
        Selection.Update();
        Invalidate();
    }

    /// <summary>
    /// Whether the body can be picked in the plane view: anything but a 3D model, and of the 3D
    /// models the relief meshes (those with a grey-scale image) and the deep-engraving sources,
    /// which lie on the plane.
    /// </summary>
    public bool CanSelectModelInPlanarView(Body body)
    {
        if (body?.Shape == null)
            return false;
        return !VisualShape.Is3DModelShape(body.Shape)
            || body.Shape is MeshShape { ImageWidthMm: > 0 }
            || IsDeepEngravingModel(body);
    }

    /// <summary>
    /// The box of the selected bodies; null when none has a shape.
    /// </summary>
    public Bnd_Box? GetSelectionBounds()
    {
        var box = new Bnd_Box();
        foreach (var body in Selection.SelectedEntities.OfType<Body>())
        {
            var bounds = body.GetBRep() is { } brep ? brep.BoundingBox() : null;
            if (bounds != null && !bounds.IsVoid())
                box.Add(bounds);
        }
        return box.IsVoid() ? null : box;
    }

    /// <summary>
    /// The box of the working area; null when it has no size.
    /// </summary>
    public Bnd_Box? GetWorkAreaBounds()
    {
        if (Workspace.LimitRectWidth <= 0 || Workspace.LimitRectHeight <= 0)
            return null;
        var box = new Bnd_Box();
        box.Update(Workspace.LimitRectOriginX, Workspace.LimitRectOriginY, 0,
            Workspace.LimitRectOriginX + Workspace.LimitRectWidth, Workspace.LimitRectOriginY + Workspace.LimitRectHeight, 0);
        return box;
    }
}
