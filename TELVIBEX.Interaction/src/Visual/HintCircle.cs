using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Visual;

/// <summary>
/// A guide circle, or an arc of it, drawn in a HintStyle.
/// </summary>
public partial class HintCircle : Hint
{
    readonly HintStyle _Style;
    AIS_Shape _AisShape;
    gp_Circ _Circle;
    // The visible range in degrees; the full circle until SetRange narrows it.
    double _StartAngle, _EndAngle = 360.0;

    public HintCircle(WorkspaceController workspaceController, HintStyle style)
        : base(workspaceController)
    {
        _Style = style;
        IsSelectable = false;
    }

    public override AIS_InteractiveObject AisObject => _AisShape;

    public void Set(gp_Circ circle)
    {
        _Circle = circle;
        Update();
    }

    /// <summary>
    /// Limits the circle to the arc between two angles, in degrees from the circle's X direction.
    /// </summary>
    public void SetRange(double startAngle, double endAngle)
    {
        _StartAngle = startAngle;
        _EndAngle = endAngle;
        Update();
    }

    public override void Update()
    {
        if (_Circle == null || _Circle.Radius() < 1e-9 || Math.Abs(_EndAngle - _StartAngle) < 1e-9)
        {
            Remove();
            return;
        }
        var edge = Math.Abs(_EndAngle - _StartAngle) >= 360.0
            ? new BRepBuilderAPI_MakeEdge(_Circle).Edge()
            : new BRepBuilderAPI_MakeEdge(_Circle, _StartAngle * Math.PI / 180.0, _EndAngle * Math.PI / 180.0).Edge();
        if (_AisShape == null)
        {
            _AisShape = new AIS_Shape(edge);
            ApplyStyle(_AisShape, _Style);
            RaiseAisObjectChanged(this);
        }
        else
        {
            _AisShape.Set(edge);
        }
        Display(_AisShape);
    }
}
