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
    const double Tolerance = 1e-9;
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
        using var box = new Bnd_Box();
        if (WorkspaceController.ShowBoundingOutline)
        {
            foreach (var body in WorkspaceController.Selection.SelectedEntities.OfType<Body>())
            {
                if (WorkspaceController.VisualObjects.Get(body) is not VisualShape visual)
                    continue;
                bool hasBounds = visual.TryGetRenderedWorldBounds(out var bounds);
                using (bounds)
                    if (hasBounds) box.Add(bounds);
            }
        }
        if (box.IsVoid())
        {
            Remove();
            return;
        }
        box.SetGap(0);
        var min = box.CornerMin();
        var max = box.CornerMax();
        // Bits 1, 2 and 4 of a corner's index pick max over min in X, Y and Z. An axis without
        // extent (a flat drawing has no depth) has no edges along it and no second row of corners,
        // so a flat box is drawn as its four sides.
        int flat = (max.X - min.X < Tolerance ? 1 : 0) | (max.Y - min.Y < Tolerance ? 2 : 0) | (max.Z - min.Z < Tolerance ? 4 : 0);
        Pnt Corner(int i) => new((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
        using var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        int edges = 0;
        for (int i = 0; i < 8; i++)
        {
            for (int bit = 1; bit <= 4; bit <<= 1)
            {
                if ((bit & flat) != 0 || (i & (flat | bit)) != 0)
                    continue;
                builder.Add(compound, new BRepBuilderAPI_MakeEdge(Corner(i), Corner(i | bit)).Edge());
                edges++;
            }
        }
        // A single point has no outline.
        if (edges == 0)
        {
            Remove();
            return;
        }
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
