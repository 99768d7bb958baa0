using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Visual;

/// <summary>
/// A guide line between two points, or along an axis, drawn in a HintStyle. Each Set shows the
/// line at once.
/// </summary>
public partial class HintLine : Hint
{
    /// <summary>
    /// The half length of the segment that stands for an unbounded axis.
    /// </summary>
    const double AxisHalfLength = 10000.0;

    readonly HintStyle _Style;
    AIS_Shape _AisShape;
    Trsf? _LocalTransformation;
    Pnt _Start, _End;
    bool _HasPoints;

    public HintLine(WorkspaceController workspaceController, HintStyle style)
        : base(workspaceController)
    {
        _Style = style;
        IsSelectable = false;
    }

    public override AIS_InteractiveObject AisObject => _AisShape;

    public void Set(Pnt start, Pnt end)
    {
        _Start = start;
        _End = end;
        _HasPoints = true;
        Update();
    }

    /// <summary>
    /// Shows the axis as a long line through its location.
    /// </summary>
    public void Set(Ax1 axis)
    {
        var direction = new Vec(axis.Direction.X, axis.Direction.Y, axis.Direction.Z).Multiplied(AxisHalfLength);
        Set(axis.Location.Translated(direction.Reversed()), axis.Location.Translated(direction));
    }

    public override void SetLocalTransformation(Trsf? transformation)
    {
        _LocalTransformation = transformation;
        base.SetLocalTransformation(transformation);
    }

    public override void Update()
    {
        // A zero-length segment makes no edge; the line is taken out until it has length again.
        if (!_HasPoints || _Start.Distance(_End) < 1e-9)
        {
            Remove();
            return;
        }
        var edge = new BRepBuilderAPI_MakeEdge(_Start, _End).Edge();
        if (_AisShape == null)
        {
            _AisShape = new AIS_Shape(edge);
            ApplyStyle(_AisShape, _Style);
            if (_LocalTransformation != null)
                _AisShape.SetLocalTransformation(_LocalTransformation.Value);
            RaiseAisObjectChanged(this);
        }
        else
        {
            _AisShape.Set(edge);
        }
        Display(_AisShape);
    }
}
