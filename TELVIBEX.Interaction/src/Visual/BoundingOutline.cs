using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Visual;

/// <summary>
/// The bounding outline of the selected bodies: the edges of the box around what their visuals
/// show, drawn while the workspace's ShowBoundingOutline is on. It follows each redraw request
/// (not the hover-only ones), so it keeps up with the selection and with moved bodies.
/// </summary>
public sealed class BoundingOutline : Hint
{
    const HintStyle Style = HintStyle.Dashed;

    AIS_Shape _AisShape;

    public BoundingOutline(WorkspaceController workspaceController)
        : base(workspaceController)
    {
        IsSelectable = false;
        workspaceController.Invalidated += (_, immediateOnly) =>
        {
            if (!immediateOnly)
                Update();
        };
    }

    public override AIS_InteractiveObject AisObject => _AisShape;

    public override void Update()
    {
        if (!WorkspaceController.ShowBoundingOutline)
        {
            Remove();
            return;
        }
        using var box = new Bnd_Box();
        foreach (var body in WorkspaceController.Selection.SelectedEntities.OfType<Body>())
        {
            if (WorkspaceController.VisualObjects.Get(body) is not VisualShape visual)
                continue;
            bool hasBounds = visual.TryGetRenderedWorldBounds(out var bounds);
            using (bounds)
                if (hasBounds) box.Add(bounds);
        }
        if (box.IsVoid())
        {
            Remove();
            return;
        }
        box.SetGap(0);
        // A flat box (a drawing has no depth) is drawn as its four sides; a single point has no outline.
        var edges = ThreeDTextSelectionFrame.BoxEdges(box.CornerMin(), box.CornerMax());
        if (edges.Count == 0)
        {
            Remove();
            return;
        }
        using var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        foreach (var (start, end) in edges)
            builder.Add(compound, new BRepBuilderAPI_MakeEdge(start, end).Edge());
        if (_AisShape == null)
        {
            _AisShape = new AIS_Shape(compound);
            ApplyStyle(_AisShape, Style);
            RaiseAisObjectChanged(this);
        }
        else
        {
            _AisShape.Set(compound);
        }
        Display(_AisShape);
    }
}
